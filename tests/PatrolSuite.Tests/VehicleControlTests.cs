/*
 * Drives the Vehicle Control module through a GameSession, using items under its menu, keys
 * pressed or held for counted frames, and direct changes to the player's car. It then checks car
 * state, screen labels, notifications, media commands, recorded native calls, and the values saved
 * to Config.ini and the pump file. Start writes the given Config.ini text, which may be empty, and
 * an optional PatrolSuite.Fuel.xml into the plugin's Runtime folder. The player begins seated in a
 * police car. The fuel tests treat 65 as a full tank, so a level of 0.65 times a percent stands
 * for that percent.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Config;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    /// <summary>The Vehicle Control module as PatrolSuitePlugin joins it: its jobs, then its rules.</summary>
    public class VehicleControlTests
    {
        /// <summary>
        /// Every seatbelt check looks for calls starting with this text and reads the value that
        /// closes them.
        /// </summary>
        private const string BeltFlag = "SET_PED_CONFIG_FLAG(Ped s_m_y_cop_01, 32, ";

        /// <summary>A session whose Config.ini starts with the given lines (and the pump file, when given).</summary>
        private static GameSession Start(string ini = "", string pumpXml = null)
        {
            return new GameSession(folder =>
            {
                string plugin = Path.Combine(folder, "plugins", "LSPDFR", "PatrolSuite");
                // The Runtime folder is made whether or not a pump file is given.
                Directory.CreateDirectory(Path.Combine(plugin, "Runtime"));
                File.WriteAllText(Path.Combine(plugin, "Config.ini"), ini);
                if (pumpXml != null)
                    File.WriteAllText(Path.Combine(plugin, "Runtime", "PatrolSuite.Fuel.xml"), pumpXml);
            });
        }

        private static void OpenMenu(GameSession session, params string[] items)
        {
            // Opens the main menu, enters Vehicle Control, then picks each item in turn, so later
            // items are picked inside the sub menu an earlier one opened.
            session.Run("press LControlKey+O");
            session.Select("Vehicle Control");
            foreach (string item in items)
                session.Select(item);
        }

        private static string Ini(GameSession session, string section, string key)
        {
            // A null default makes a missing key come back as null, so an equality check against
            // it fails instead of matching an invented value.
            return IniFile.Load(session.ConfigPath).Get(section, key, null);
        }

        /// <summary>Flag 32 lets the ped fly through the windscreen, so it is off while belted.</summary>
        private static bool Belted()
        {
            // Only the most recent call on that flag counts, so the result follows the last write;
            // Last throws if the flag was never set, which fails the test.
            return HostControl.NativeCalls.Last(c => c.StartsWith(BeltFlag)) == BeltFlag + "False)";
        }

        private static int Count(string text)
        {
            // Counts every message so far that contains the text, so warning tests can tell a
            // single notice from a repeat.
            return HostControl.Messages.Count(m => m.Contains(text));
        }

        private static string PumpFile(GameSession session)
        {
            return Path.Combine(session.PluginFolder, "Runtime", "PatrolSuite.Fuel.xml");
        }

        [Fact]
        public void WindowsFromTheMenuRollEachWindowAndAllOfThem()
        {
            using (GameSession session = Start())
            {
                Vehicle car = session.Player.CurrentVehicle;
                // Toggling all four from the start leaves every window down (true), and toggling
                // the passenger window again rolls only that one up.
                OpenMenu(session, "Windows", "Toggle Driver Window", "Toggle Passenger Window", "Toggle Rear Left Window", "Toggle Rear Right Window");
                Assert.Equal(new[] { true, true, true, true }, car.Windows);
                session.Select("Toggle Passenger Window");
                Assert.Equal(new[] { true, false, true, true }, car.Windows);
                session.Select("Roll All Windows Up");
                Assert.Equal(new[] { false, false, false, false }, car.Windows);
                session.Select("Roll All Windows Down");
                Assert.Equal(new[] { true, true, true, true }, car.Windows);
                // These calls only have to appear somewhere in the session's record, in any order.
                foreach (string call in new[] { "ROLL_DOWN_WINDOW(Vehicle police, 3)", "ROLL_UP_WINDOW(Vehicle police, 1)", "ROLL_UP_WINDOW(Vehicle police, 0)" })
                    Assert.Contains(call, HostControl.NativeCalls);
            }
        }

        [Fact]
        public void SeatbeltKeyFastensAndStopsTheChimeThatPlaysWhenDrivingUnbelted()
        {
            using (GameSession session = Start("[VehicleControl]\nSeatbeltChime=true\n"))
            {
                // After 190 frames of driving and 100 of waiting, no chime has played; 120 more
                // frames without a belt bring it on.
                session.Run("hold W", "wait 190", "release W", "wait 100");
                Assert.DoesNotContain("play PatrolSuiteSeatbeltChime", HostControl.MediaCommands);
                session.Run("wait 120");
                Assert.Contains("play PatrolSuiteSeatbeltChime", HostControl.MediaCommands);
                Assert.False(Belted());

                // Fastening the belt makes closing the chime the last media command and plays the
                // frontend select sound.
                session.Run("press OemSemicolon");
                Assert.True(Belted());
                Assert.Equal("close PatrolSuiteSeatbeltChime", HostControl.MediaCommands.Last());
                Assert.Contains("PLAY_SOUND_FRONTEND(-1, SELECT, HUD_FRONTEND_DEFAULT_SOUNDSET, False)", HostControl.NativeCalls);
            }
        }

        [Fact]
        public void ExitKeyLeavesOnADoubleTapOrAHoldAndPulsesTheLightStageKeyForASiren()
        {
            using (GameSession session = Start())
            {
                Vehicle car = session.Player.CurrentVehicle;
                car.IsSirenOn = true;
                // Two presses 40 frames apart do not take the player out of the car.
                session.Run("press F", "wait 40", "press F");
                Assert.True(session.Player.IsInAnyVehicle(false));

                // A third press follows at once, and the loop counts rising edges of the J key
                // over 30 frames; with the siren on, the exit must send 4 separate pulses.
                HostControl.Press(Keys.F);
                int pulses = 0;
                bool stageKeyWasDown = false;
                for (int i = 0; i < 30; i++)
                {
                    HostControl.RunFrame();
                    bool down = Game.IsKeyDownRightNow(Keys.J);
                    if (down && !stageKeyWasDown) pulses++;
                    stageKeyWasDown = down;
                }

                Assert.Equal(4, pulses);
                // The player is out, the engine keeps running and the siren is silent; within 60
                // frames the driver door is shut.
                Assert.False(session.Player.IsInAnyVehicle(false));
                Assert.True(car.IsEngineOn);
                Assert.True(car.IsSirenSilent);
                session.Run("wait 60");
                Assert.Contains("SET_VEHICLE_DOOR_SHUT(Vehicle police, 0, False)", HostControl.NativeCalls);

                car.IsSirenOn = false;
                session.Player.WarpIntoVehicle(car, -1);
                // With no siren, holding F for 20 frames is not yet enough, and 10 frames more get
                // the player out.
                session.Run("wait 5", "hold F", "wait 20");
                Assert.True(session.Player.IsInAnyVehicle(false));
                session.Run("wait 10", "release F");
                Assert.False(session.Player.IsInAnyVehicle(false));
            }
        }

        [Fact]
        public void EngineCruiseAndYelpKeysAndTheDrivingAutomatics()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFriendlyHonk=true\n"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                // Holding 0 for 60 frames switches the engine off, so holding W leaves the speed
                // at 0; a second hold starts the engine again.
                session.Run("hold D0", "wait 60", "release D0");
                Assert.False(car.IsEngineOn);
                session.Run("hold W", "wait 30", "release W");
                Assert.Equal(0f, car.Speed);
                session.Run("hold D0", "wait 60", "release D0");
                Assert.True(car.IsEngineOn);

                // Ctrl+C after 120 frames of throttle sets cruise at the speed reached, logged as
                // 13 MPH, and caps max speed with a value starting 6.2.
                session.Run("hold W", "wait 120", "release W", "press LControlKey+C");
                Assert.Contains("Cruise control set at 13 MPH.", session.ReadLog());
                Assert.Contains(HostControl.NativeCalls, c => c.StartsWith("SET_ENTITY_MAX_SPEED(Vehicle police, 6.2"));
                // Braking for 60 frames turns cruise off, lifts the cap to 999 and lights the
                // brake lights.
                session.Run("hold S", "wait 60", "release S", "wait 2");
                Assert.Contains("Cruise control off.", session.ReadLog());
                Assert.Contains("SET_ENTITY_MAX_SPEED(Vehicle police, 999)", HostControl.NativeCalls);
                Assert.True(car.AreBrakeLightsOn);

                // Body health of 600 must bring the torque multiplier to 0.78 or below; the last
                // such call is parsed with the invariant culture, so a comma-decimal culture
                // cannot break the check.
                car.BodyHealth = 600f;
                session.Run("wait 40");
                string torque = HostControl.NativeCalls.Last(c => c.StartsWith("SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(Vehicle police, "));
                Assert.True(float.Parse(torque.Split(' ').Last().TrimEnd(')'), System.Globalization.CultureInfo.InvariantCulture) <= 0.78f);

                // A crash that takes more than the engine has left is not undone: it stops at the safeguard.
                car.EngineHealth = 100f;
                // Engine health set to 100 reads 220 after 30 frames.
                session.Run("wait 30");
                Assert.Equal(220f, car.EngineHealth);

                // A sheriff car with a siren, class 18 and a driver is placed near the player; R
                // then sounds a horn on that car, as EnableFriendlyHonk allows.
                Vehicle unit = new Vehicle(new Model("sheriff"), new Vector3(3f, 12f, 0f), 0f) { HasSiren = true, Class = 18, IsEngineOn = true };
                new Ped(new Model("s_m_y_sheriff_01"), unit.Position, 0f).WarpIntoVehicle(unit, -1);
                session.Run("press R", "wait 40");
                Assert.Contains("START_VEHICLE_HORN(Vehicle sheriff, 160, NORMAL, False)", HostControl.NativeCalls);
            }
        }

        [Fact]
        public void StatusAndFuelDisplaysAreDrawnWhileDriving()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\nFuelHorizontalDisplayX=900\n"))
            {
                // 32.5 of a 65-unit tank reads as 50%.
                session.Player.CurrentVehicle.FuelLevel = 32.5f;
                session.Run("wait 2");
                foreach (string label in new[] { "CRS", "DSC", "ENG", "SBLT", "FUEL @752", "50% @1016" })
                    Assert.Contains(label, session.Screen);

                // Switching fuel off hides the fuel display but keeps the status display, and
                // leaving the car then hides the status display too.
                OpenMenu(session, "Fuel", "Fuel System: On");
                session.Run("press Escape", "wait 2");
                Assert.Contains("SBLT", session.Screen);
                Assert.DoesNotContain("FUEL", session.Screen);

                session.Player.LeaveVehicle();
                session.Run("wait 2");
                Assert.DoesNotContain("SBLT", session.Screen);
            }
        }

        [Fact]
        public void BothPlacementEditorsMoveAndSaveTheirDisplayToConfigIni()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\n"))
            {
                // The Enter that chose the editor, still held as it opens, does not close it.
                OpenMenu(session);
                // Up from the first item lands on the fuel editor here.
                session.Run("press Up", "hold Return", "wait 6", "release Return");
                Assert.Contains("MOVE FUEL UI", session.Screen);
                session.Run("press Escape");

                OpenMenu(session, "Move Vehicle Status Display");
                Assert.DoesNotContain("MENU", session.Screen);
                Assert.Contains("MOVE VEHICLE STATUS UI", session.Screen);
                // A mouse drag from (179, 825) to (600, 500) moves the status display, but nothing
                // is saved until Return, so Y still reads 825 after the drag.
                session.Run("mouse 179 825", "hold LButton", "wait 2", "mouse 600 500", "wait 2", "release LButton", "wait 1");
                Assert.Equal("825", Ini(session, "VehicleControl", "VehicleStatusDisplayY"));
                session.Run("press Return");
                Assert.Equal("600", Ini(session, "VehicleControl", "VehicleStatusDisplayX"));
                Assert.Equal("500", Ini(session, "VehicleControl", "VehicleStatusDisplayY"));
                Assert.DoesNotContain("MOVE", session.Screen);

                OpenMenu(session, "Move Fuel Display");
                Assert.Contains("MOVE FUEL UI", session.Screen);
                // Holding Right for 10 frames moves the fuel display, and leaving with Escape
                // saves 209 to both X keys.
                session.Run("hold Right", "wait 10", "release Right", "press Escape");
                Assert.Equal("209", Ini(session, "VehicleControl", "FuelHorizontalDisplayX"));
                Assert.Equal("209", Ini(session, "VehicleControl", "FuelDisplayX"));
                Assert.Contains("Fuel Display position saved.", session.ReadLog());
            }
        }

        [Fact]
        public void FuelFromTheMenuDrivePumpsRouteRefuelDeleteAndRestart()
        {
            // With a 1 km range and the default multiplier of 500, 65 units last 200 m, or 0.325
            // units a metre, which is the formula checked below.
            using (GameSession session = Start("[VehicleControl]\nFuelRangeKm=1\n"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                OpenMenu(session, "Fuel", "Fuel System: Off");
                session.Run("wait 1");
                // Selecting the Off label switches fuel on, with a full tank and no pumps yet.
                Assert.Contains("Status: On, 100%, 0 pumps", session.Screen);

                // After 200 frames of throttle and 1050 of waiting, the level has crossed the low
                // mark but not the critical one.
                session.Run("press Escape", "hold W", "wait 200", "release W", "wait 1050");
                Assert.Equal(1, Count("~o~Fuel low~s~"));
                Assert.Equal(0, Count("Fuel critical"));
                session.Run("wait 110", "hold S", "wait 80", "release S");
                Assert.Equal(1, Count("~r~Fuel critical~s~"));
                // Example: at Y = 100 the tank holds 65 × (1 - 100/200) = 32.5, and at Y = 200 it
                // is empty, which the label below reads as 0%.
                Assert.Equal(65f * (1f - car.Position.Y / 200f), car.FuelLevel, 1);

                // Marking a pump adds a Fuel Pump blip; Pump Blips switches blips off and back on,
                // and routing sets a route on the single blip.
                OpenMenu(session, "Fuel: On, 0% (critical), 0 pumps", "Mark Pump Here");
                Assert.Equal("Fuel Pump", World.Blips.Single().Name);
                session.Select("Pump Blips: On");
                Assert.Empty(World.Blips);
                session.Select("Pump Blips: Off");
                session.Select("Route to Nearest Pump");
                Assert.True(World.Blips.Single().IsRouteEnabled);

                float level = car.FuelLevel;
                // Out of the car, E twice starts refuelling; 200 frames add between 3.2 and 3.3
                // units, and Y returns the nozzle.
                session.Run("press Escape", "hold F", "wait 30", "release F", "press E", "press E", "wait 200");
                Assert.InRange(car.FuelLevel, level + 3.2f, level + 3.3f);
                session.Run("press Y");
                Assert.Equal(1, Count("Nozzle returned to the pump."));

                // A second mark followed by Delete Nearest Pump leaves one pump, whose blip sits
                // at the car's position.
                OpenMenu(session, "Fuel: On, 5% (critical), 1 pump", "Mark Pump Here", "Delete Nearest Pump");
                Assert.Contains("Status: On, 5% (critical), 1 pump", session.Screen);
                Assert.Equal(car.Position, World.Blips.Single().Position);

                session.Stop();
                // A fresh plugin start on the same game folder reloads the saved pump, compared as
                // text with X and Z at 0 and the car's Y; Finally and one more frame shut that
                // second instance down.
                Plugin again = Host.Program.Start(session.GameFolder);
                HostControl.RunFrames(2);
                Assert.Equal(new Vector3(0f, car.Position.Y, 0f).ToString(), World.Blips.Single().Position.ToString());
                again.Finally();
                HostControl.RunFrame();
            }
        }

        [Fact]
        public void SwitchingTheModuleOffStopsItsDisplaysKeysFuelAndBlips()
        {
            // The pump file holds one pump at (5, 5, 0), so one blip exists before the module is
            // switched off.
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\n", "<PatrolSuiteFuel><Pumps><Pump x=\"5\" y=\"5\" z=\"0\" /></Pumps></PatrolSuiteFuel>"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                Assert.Single(World.Blips);
                OpenMenu(session, "Enabled: On");
                session.Run("press Escape", "wait 2");
                Assert.DoesNotContain("SBLT", session.Screen);
                Assert.Empty(World.Blips);

                // With the module off, the signal key does nothing, the car still drives, and no
                // fuel is burnt from the full 65.
                session.Run("press Oemcomma", "hold W", "wait 100", "release W");
                Assert.Equal(VehicleIndicatorLightsStatus.Off, car.IndicatorLightsStatus);
                Assert.True(car.Position.Y > 3f);
                Assert.Equal(65f, car.FuelLevel);
            }
        }

        [Fact]
        public void EnabledItemSwitchesTheModuleAndIsSavedOnlyWhenMenuChangesAreSaved()
        {
            using (GameSession session = Start())
            {
                // By default the switch is written to both keys as false; with
                // SaveMenuChangesToIni=false the menu still shows Off, but the file keeps true.
                OpenMenu(session, "Enabled: On");
                Assert.Contains("> Enabled: Off", session.Screen);
                Assert.Equal("false", Ini(session, "VehicleControl", "Enabled"));
                Assert.Equal("false", Ini(session, "Modules", "EnableVehicleControl"));
            }

            using (GameSession session = Start("[Saving]\nSaveMenuChangesToIni=false\n"))
            {
                OpenMenu(session, "Enabled: On");
                Assert.Contains("> Enabled: Off", session.Screen);
                Assert.Equal("true", Ini(session, "VehicleControl", "Enabled"));
                Assert.Equal("true", Ini(session, "Modules", "EnableVehicleControl"));
            }
        }

        [Fact]
        public void FuelBurnsByTheDistanceDrivenWhileOnAgainstTheRangeTimesTheMultiplier()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\nFuelRangeKm=2\nFuelConsumptionMultiplier=250\n"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                // Standing still for 100 frames burns nothing.
                session.Run("wait 100");
                Assert.Equal(65f, car.FuelLevel);

                session.Run("hold W", "wait 300", "release W", "hold S", "wait 150", "release S");
                float meters = car.Position.Y;
                // Example: a 50 m drive costs 50 × 0.08125 = 4.0625 units, which leaves 60.9375.
                Assert.InRange(meters, 40f, 60f);
                // 65 units over 2 km, burnt 2.5 times as fast: 0.08125 a metre.
                Assert.Equal(65f - meters * 0.08125f, car.FuelLevel, 2);

                // Nothing burns for the distance driven while the system is off.
                float level = car.FuelLevel;
                OpenMenu(session, "Fuel", "Fuel System: On");
                session.Run("press Escape", "hold W", "wait 100", "release W", "hold S", "wait 100", "release S");
                OpenMenu(session, "Fuel", "Fuel System: Off");
                session.Run("wait 2");
                Assert.Equal(level, car.FuelLevel);

                car.FuelLevel = 0.2f;
                session.Run("hold W", "wait 100", "release W");
                // From 0.2 a short drive empties the tank, and the level stops at 0 rather than
                // going below it.
                Assert.Equal(0f, car.FuelLevel);
            }
        }

        [Fact]
        public void EachFuelWarningComesOnceAtItsLevelAndAgainAfterAFill()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\n"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                // 18.1 percent gives no warning and 17.9 gives the low one, while 12 and 6.1
                // repeat nothing.
                foreach (float percent in new[] { 18.1f, 17.9f, 12f, 6.1f })
                {
                    car.FuelLevel = 0.65f * percent;
                    session.Run("wait 2");
                }

                Assert.Equal(1, Count("Fuel low"));
                Assert.Equal(0, Count("Fuel critical"));
                // 5.9 gives the critical warning and 3 repeats nothing; the fill to 50 clears
                // both, so 10 brings low a second time.
                foreach (float percent in new[] { 5.9f, 3f, 50f, 10f })
                {
                    car.FuelLevel = 0.65f * percent;
                    session.Run("wait 2");
                }

                Assert.Equal(2, Count("Fuel low"));
                Assert.Equal(1, Count("Fuel critical"));
                // 2 units is about 3 percent, and after the fill the critical warning comes once
                // more.
                car.FuelLevel = 2f;
                session.Run("wait 2");
                Assert.Equal(2, Count("Fuel critical"));
                Assert.Equal(2, Count("Fuel low"));
            }
        }

        [Fact]
        public void RefuellingTakesTheNozzleAtAPumpAndFillsAtTheRateWithinTheHoseAndTankDistances()
        {
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\nFuelRefuelRate=2\n", "<PatrolSuiteFuel><Pumps><Pump x=\"0\" y=\"0\" z=\"0\" /></Pumps></PatrolSuiteFuel>"))
            {
                Vehicle car = session.Player.CurrentVehicle;
                car.FuelLevel = 10f;
                session.Player.LeaveVehicle();
                Ped player = session.Player;
                // Out of the car beside the pump at the origin, E twice takes the nozzle and fills
                // at 2 units a second of game time; example: 2000 ms of game time add 4 units.
                session.Run("press E", "press E");
                float level = car.FuelLevel;
                uint time = Game.GameTime;
                session.Run("wait 125");
                Assert.Equal(level + 2f * (Game.GameTime - time) / 1000f, car.FuelLevel, 2);

                // At x = -2 filling pauses without a message, and at -8.5 the hose message is sent
                // once.
                player.Position = new Vector3(-2f, 0f, 0f);
                level = car.FuelLevel;
                session.Run("wait 20");
                Assert.Equal(level, car.FuelLevel);

                player.Position = new Vector3(-8.5f, 0f, 0f);
                session.Run("wait 1");
                Assert.Equal(1, Count("The hose does not reach that far"));

                // Back at -1.6, a fill from 64.9 stops at exactly 65 and reports a full tank once.
                player.Position = new Vector3(-1.6f, 0f, 0f);
                car.FuelLevel = 64.9f;
                session.Run("press E", "press E", "wait 10");
                Assert.Equal(65f, car.FuelLevel);
                Assert.Equal(1, Count("Tank full."));

                // With the car moved to (0, 9, 0) and the player at (-0.5, 7.6, 0), E gives only
                // the vehicle-reach message and no fuel.
                car.Position = new Vector3(0f, 9f, 0f);
                player.Position = new Vector3(-0.5f, 7.6f, 0f);
                session.Run("press E", "wait 10");
                Assert.Equal(1, Count("The hose does not reach the vehicle."));
                Assert.Equal(65f, car.FuelLevel);
            }
        }

        [Fact]
        public void PumpFileIsReadSkippingBadPumpsAndWrittenBackInvariantly()
        {
            // The second pump uses a comma decimal and is skipped, so only (12.5, -3, 1) gets a
            // blip.
            string file = "<PatrolSuiteFuel><Pumps><Pump x=\"12.5\" y=\"-3\" z=\"1\" /><Pump x=\"12,5\" y=\"0\" z=\"0\" /></Pumps></PatrolSuiteFuel>";
            using (GameSession session = Start("[VehicleControl]\nEnableFuelSystem=true\n", file))
            {
                Assert.Equal("(12.5, -3, 1)", World.Blips.Single().Position.ToString());
                session.Player.CurrentVehicle.Position = new Vector3(2.25f, 7.5f, 0f);
                session.Run("wait 1");
                // Marking a pump at (2.25, 7.5, 0) rewrites the file with both good pumps in
                // dot-decimal form and without the skipped one.
                OpenMenu(session, "Fuel", "Mark Pump Here");

                string saved = File.ReadAllText(PumpFile(session));
                Assert.Contains("<Pump x=\"12.5\" y=\"-3\" z=\"1\" />", saved);
                Assert.Contains("<Pump x=\"2.25\" y=\"7.5\" z=\"0\" />", saved);
                Assert.DoesNotContain("12,5", saved);
                Assert.Equal(2, World.Blips.Count);
            }
        }

        [Fact]
        public void SignalKeysActOnTheirDownEdgeAndTurnSignalsCancelAfterATurn()
        {
            using (GameSession session = Start())
            {
                Vehicle car = session.Player.CurrentVehicle;
                // Holding the comma key for 10 frames switches the left signal on once; after
                // release, a second press switches it off.
                session.Run("hold Oemcomma", "wait 10");
                Assert.Equal(VehicleIndicatorLightsStatus.LeftOnly, car.IndicatorLightsStatus);
                session.Run("release Oemcomma", "wait 1", "press Oemcomma");
                Assert.Equal(VehicleIndicatorLightsStatus.Off, car.IndicatorLightsStatus);
                // Period then comma ends with the left signal only, and the question key lights
                // both.
                session.Run("press OemPeriod", "press Oemcomma");
                Assert.Equal(VehicleIndicatorLightsStatus.LeftOnly, car.IndicatorLightsStatus);
                session.Run("press OemQuestion");
                Assert.Equal(VehicleIndicatorLightsStatus.Both, car.IndicatorLightsStatus);

                // With both lit, a 60-degree heading change after driving leaves them on.
                session.Run("hold W", "wait 60", "release W");
                car.Heading = 60f;
                session.Run("wait 3");
                Assert.Equal(VehicleIndicatorLightsStatus.Both, car.IndicatorLightsStatus);

                // The right signal stays on with a 95-degree heading and 30 degrees of steering,
                // and goes off once steering returns to 0.
                session.Run("press OemPeriod");
                car.Heading = 95f;
                car.SteeringAngle = 30f;
                session.Run("wait 3");
                Assert.Equal(VehicleIndicatorLightsStatus.RightOnly, car.IndicatorLightsStatus);
                car.SteeringAngle = 0f;
                session.Run("wait 1");
                Assert.Equal(VehicleIndicatorLightsStatus.Off, car.IndicatorLightsStatus);

                // Leaving the car clears a signal set just before.
                session.Run("press Oemcomma");
                session.Player.LeaveVehicle();
                session.Run("wait 1");
                Assert.Equal(VehicleIndicatorLightsStatus.Off, car.IndicatorLightsStatus);
            }
        }

        [Fact]
        public void SeatbeltTogglesOncePerPressBlocksTheExitAndIsDroppedOutOfTheDriverSeat()
        {
            using (GameSession session = Start())
            {
                Vehicle car = session.Player.CurrentVehicle;
                // Two presses with no frame between them count as one toggle, so the belt is
                // fastened and a 40-frame hold of F does not get the player out.
                session.Run("press OemSemicolon", "press OemSemicolon");
                Assert.True(Belted());
                session.Run("hold F", "wait 40", "release F");
                Assert.True(session.Player.IsInAnyVehicle(false));

                // With 20 frames between presses, each press toggles the belt.
                session.Run("wait 20", "press OemSemicolon");
                Assert.False(Belted());
                session.Run("wait 20", "press OemSemicolon", "wait 2");
                Assert.True(Belted());
                // Making the car invincible drops the belt within a frame, and a press while it
                // stays invincible does not fasten it.
                car.IsInvincible = true;
                session.Run("wait 1");
                Assert.False(Belted());
                session.Run("wait 20", "press OemSemicolon", "wait 2");
                Assert.False(Belted());

                car.IsInvincible = false;
                session.Run("wait 20", "press OemSemicolon", "wait 2");
                Assert.True(Belted());
                // Leaving the car unfastens the belt fastened after invincibility was cleared.
                session.Player.LeaveVehicle();
                session.Run("wait 1");
                Assert.False(Belted());
            }
        }
    }
}
