/*
 * Drives each Patrol Tools job through a GameSession the way a player would, using key presses,
 * held keys, waits counted in frames, menu selections and aim commands. It then checks screen
 * text, notifications, entities in World, and the native calls that HostControl records. Start
 * writes a Config.ini holding only a [PatrolTools] section. Open and Close wrap the Ctrl+O menu,
 * so each test reaches a tool's sub menu by its label, and that label carries the tool's current
 * state. Menu items are picked by their present label, so selecting an item that reads "X: Off"
 * switches X on. Tests clear HostControl.NativeCalls before a step when only that step's calls
 * should count.
 */
using System;
using System.IO;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    /// <summary>The Patrol Tools jobs, each driven from the host as a player would.</summary>
    public class PatrolToolsTests
    {
        /// <summary>
        /// Each semicolon in patrolTools becomes a line break, so "A=1;B=2" turns into two keys
        /// under [PatrolTools]; with the default empty string the section is written with no keys.
        /// </summary>
        internal static GameSession Start(string patrolTools = "")
        {
            return new GameSession(folder =>
            {
                string pluginFolder = Path.Combine(folder, "plugins", "LSPDFR", "PatrolSuite");
                Directory.CreateDirectory(pluginFolder);
                File.WriteAllText(Path.Combine(pluginFolder, "Config.ini"), "[PatrolTools]\n" + patrolTools.Replace(";", "\n") + "\n");
            });
        }

        /// <summary>Opens the main menu and the tool's sub menu under Patrol Tools.</summary>
        internal static void Open(GameSession session, string tool)
        {
            // Ctrl+O both opens and closes the main menu, so Open only reaches the sub menu if the
            // menu is closed when it is called; tests call Close, or let a selection hide the
            // menu, before opening again.
            session.Run("press LControlKey+O");
            session.Select("Patrol Tools");
            session.Select(tool);
        }

        internal static void Close(GameSession session)
        {
            // Pressing the same combination again closes the menu that Open left showing.
            session.Run("press LControlKey+O");
        }

        internal static Ped PedNamed(string name)
        {
            // First throws when no ped has that persona name, so a missing ped fails the test here
            // instead of yielding null.
            return World.GetAllPeds().First(p => PoliceModHost.GetPersona(p).FullName == name);
        }

        internal static Vehicle Car(string plate)
        {
            // Matches on the licence plate text; as with PedNamed, no match throws.
            return World.GetAllVehicles().First(v => v.LicensePlate == plate);
        }

        internal static bool WaitFor(GameSession session, Func<bool> done, int frames)
        {
            // done is checked before each frame and the loop stops early once it holds; the last
            // call reports the state after the final frame, so frames = 0 means a single check.
            // Example: a condition that turns true after 3 frames runs 3 waits and returns true.
            for (int i = 0; i < frames && !done(); i++)
                session.Run("wait 1");
            return done();
        }

        internal static string Calls()
        {
            // Joining with newlines lets a test look for a whole call, or just a fragment of one,
            // with one Contains over everything recorded since the last Clear.
            return string.Join("\n", HostControl.NativeCalls);
        }

        [Fact]
        public void TrafficStopMovesSendMimicFinalizeAndCancel()
        {
            using (GameSession session = Start())
            {
                // After the pullover command the test expects a suspect car plated 4ABC123 and the
                // player seated in a police vehicle.
                session.Run("wait 20", "pullover");
                Vehicle sultan = Car("4ABC123");
                Vehicle police = session.Player.CurrentVehicle;
                Open(session, "Traffic Stop Moves [Idle]");
                session.Select("Move To Selected Location");
                // Choosing the location move hides the menu, so the keys that follow go to the
                // location pick rather than to menu navigation.
                Assert.DoesNotContain("MENU", session.Screen);
                // NumPad8 and 6 frames shift the chosen spot, and Return confirms it; up to 1500
                // frames are allowed for the suspect to arrive within 8 m of (0.5, 9, 0).
                session.Run("press NumPad8", "wait 6", "press Return");
                Assert.True(WaitFor(session, () => session.Messages.Contains("Traffic stop repositioned."), 1500));
                Assert.True(Vector3.Distance(sultan.Position, new Vector3(0.5f, 9f, 0f)) < 8f);
                // The location marker is a checkpoint, and its deletion must be among the recorded
                // calls once the move is done.
                Assert.Contains("DELETE_CHECKPOINT(", Calls());

                Open(session, "Traffic Stop Moves [Idle]");
                // Selecting the Off label switches mimic on; after 120 frames of throttle the
                // suspect must be on a DriveToPosition task, 15 to 40 m along the police car's own
                // Y axis.
                session.Select("Mimic Move: Off");
                session.Run("hold W", "wait 120", "release W");
                Assert.Equal("DriveToPosition", sultan.Driver.Tasks.CurrentTask);
                Assert.InRange(police.GetPositionOffset(sultan.Position).Y, 15f, 40f);
                session.Select("Finalize Move");
                Assert.Contains("Traffic stop movement finalized.", session.Messages);
                // Finalize must leave the suspect at a speed of exactly 0.
                Assert.Equal(0f, sultan.Speed);

                session.Select("Move To Selected Location");
                // Back during a location pick cancels it; Assert.Single then proves that exactly
                // one "Suspect moving" message has been sent in the whole session so far.
                session.Run("press Back");
                Assert.Contains("Traffic stop movement cancelled.", session.Messages);
                Assert.Single(HostControl.Messages, m => m.Contains("Suspect moving"));

                // A move cancelled under way does not go on into the next choice of location.
                Open(session, "Traffic Stop Moves [Idle]");
                session.Select("Move To Selected Location");
                session.Run("press Return");
                // While a move is under way the sub menu label reads Moving Suspect and offers
                // Cancel Move.
                Open(session, "Traffic Stop Moves [Moving Suspect]");
                session.Select("Cancel Move");
                session.Select("Move To Selected Location");
                session.Run("wait 400");
                // The unconfirmed pick after the cancel, left for 400 frames, must add no second
                // reposition message.
                Assert.Single(HostControl.Messages, m => m.Contains("Traffic stop repositioned."));
            }
        }

        [Fact]
        public void SpikeStripDeployedBehindBurstsTheFollowingCarAndComesOff()
        {
            using (GameSession session = Start())
            {
                // N deploys a strip behind the player's car, and 150 frames let the truck that
                // follows drive over it.
                session.Run("wait 5", "press N", "wait 150");
                Vehicle pounder = Car("2TRK555");
                Assert.Contains("Spike Strip ~g~deployed~s~.", session.Messages);
                // Only the truck's first two wheels are checked, and none of the player's own
                // wheels may be burst.
                Assert.True(pounder.Wheels[0].IsBurst && pounder.Wheels[1].IsBurst);
                Assert.DoesNotContain(session.Player.CurrentVehicle.Wheels, w => w.IsBurst);
                // Strips are counted by prop model name and re-read on each call, so every check
                // after a menu step sees the current world.
                Func<int> strips = () => World.GetAllEntities().Count(e => e.Model.Name == "p_ld_stinger_s");

                Open(session, "Spike Strips [On]");
                // The remove item's label counts the deployed strips, here 1; removing takes the
                // count to 0.
                session.Select("Remove Road Equipment (1 spike strip deployed)");
                Assert.Contains("Spike Strips ~r~removed~s~.", session.Messages);
                Assert.Equal(0, strips());
                session.Select("Deploy Spike Strip [N]");
                Assert.Equal(1, strips());
                // Deploy Or Retract toggles, so it takes up the strip laid by the item above.
                session.Select("Deploy Or Retract Spike Strip");
                Assert.Equal(0, strips());
                // The second toggle lays a strip again, so the 0 after switching the tool off
                // shows that switching off removes strips still on the road; with the tool off, N
                // lays none.
                session.Select("Deploy Or Retract Spike Strip");
                session.Select("Spike Strips: On");
                Assert.Equal(0, strips());
                Close(session);
                session.Run("press N");
                Assert.Equal(0, strips());
            }
        }

        [Fact]
        public void LongWeaponIsStowedHiddenInTheCarMovedAndRemoved()
        {
            using (GameSession session = Start())
            {
                // Drawing the carbine and then going unarmed stows it as a Weapon entity attached
                // to the player, hidden while Hide In Vehicle is on, since the player starts
                // seated in the car.
                session.Run("weapon WEAPON_CARBINERIFLE", "weapon WEAPON_UNARMED", "wait 2");
                Weapon stowed = World.GetAllEntities().OfType<Weapon>().Single(w => w.AttachedTo == session.Player);
                Assert.False(stowed.IsVisible);

                Open(session, "Long Weapon Stow [Stowed]");
                session.Select("Hide In Vehicle: On");
                Assert.True(stowed.IsVisible);
                // With hiding off, the stowed weapon sits at -0.19 on the player's Y axis, and the
                // Back position moves it to 0.18; both are compared to 3 decimal places.
                Assert.Equal(-0.19f, session.Player.GetPositionOffset(stowed.Position).Y, 3);
                session.Select("Stow Position: Back");
                Assert.Equal(0.18f, session.Player.GetPositionOffset(stowed.Position).Y, 3);
                session.Select("Handedness: Left");
                // Left-handed stowing sets the attachment pitch to 180 degrees.
                Assert.Equal(180f, stowed.AttachedRotation.Pitch);

                // Leaving the vehicle and refreshing the attachment keeps the Back position chosen
                // above.
                session.Run("hold F", "wait 40", "release F");
                session.Select("Refresh Attachment");
                Assert.Equal(0.18f, session.Player.GetPositionOffset(stowed.Position).Y, 3);
                session.Select("Long Weapon Stow: On");
                // Switching the tool off deletes the stowed entity rather than only hiding it.
                Assert.False(stowed.Exists());
            }
        }

        [Fact]
        public void HolstersFollowAllowedPistolsAndRefresh()
        {
            using (GameSession session = Start())
            {
                // Selecting the Off label switches holsters on before the player leaves the car
                // with a 40-frame hold of F.
                Open(session, "Sidearm Holsters [Inactive]");
                session.Select("Sidearm Holsters: Off");
                Close(session);
                // Drawing a pistol must produce this exact component variation call on the cop
                // model.
                session.Run("hold F", "wait 40", "release F", "weapon WEAPON_PISTOL", "wait 60");
                Assert.Contains("SET_PED_COMPONENT_VARIATION(Ped s_m_y_cop_01, 7, 2, 0, 0)", Calls());
                HostControl.NativeCalls.Clear();
                session.Run("weapon WEAPON_UNARMED", "wait 60");
                // Going unarmed must play the unarmed outro animation and make a second variation
                // call with different arguments.
                Assert.Contains("reaction@intimidation@cop@unarmed, outro", Calls());
                Assert.Contains("SET_PED_COMPONENT_VARIATION(Ped s_m_y_cop_01, 7, 8, 0, 0)", Calls());
                HostControl.NativeCalls.Clear();
                session.Run("weapon WEAPON_MICROSMG", "wait 60");
                // The micro SMG is not counted as an allowed pistol, so drawing it must not repeat
                // the drawn-pistol variation.
                Assert.DoesNotContain("7, 2, 0, 0", Calls());

                session.Run("weapon WEAPON_COMBATPISTOL", "wait 60");
                HostControl.NativeCalls.Clear();
                Open(session, "Sidearm Holsters [Pistol Drawn]");
                // The label counts the allowed pistols, 16; refreshing with a combat pistol drawn
                // plays the cop leadout animation within 60 frames.
                session.Select("Refresh Holsters (16 pistols allowed)");
                session.Run("wait 60");
                Assert.Contains("rcmjosh4, josh_leadout_cop2", Calls());
            }
        }

        [Fact]
        public void SmartTaserFiresProbesResetsAndRunsItsDisplay()
        {
            // The base success percent is set to 100, so the hit checks below can expect the
            // target to go down.
            using (GameSession session = Start("SmartTaserBaseSuccessPercent=100"))
            {
                // Game time past the reactivation and arc cool-downs, as in a running game.
                session.Run("wait 120");
                Open(session, "Smart Taser [Inactive]");
                session.Select("Smart Taser: Off");
                Close(session);
                // Aiming the stun gun at Lena Ortiz shows both cartridges ready as READY 2/2.
                session.Run("hold F", "wait 40", "release F", "weapon WEAPON_STUNGUN", "aim Lena Ortiz", "wait 5");
                Assert.Contains("READY 2/2", session.Screen);
                // One shot sends 2 probes into one target 6.8 m away and leaves 1 of 2 cartridges.
                session.Run("control 24", "wait 3");
                Assert.True(PedNamed("Lena Ortiz").IsRagdoll);
                Assert.Contains("PROBES 2", session.Screen);
                Assert.Contains("2 probes / 1 target 6.8m", session.Screen);
                Assert.Contains("1/2", session.Screen);

                Open(session, "Smart Taser [Ready 1/2]");
                // The reset label shows 1 cartridge left; after the reset the display reads 2/2
                // again, as checked once the menu closes.
                session.Select("Reset Cartridges (1 left)");
                session.Select("Taser Flashlight: Off");
                // The item's label switches to On after selecting it.
                Assert.Contains("> Taser Flashlight: On", session.Screen);
                HostControl.NativeCalls.Clear();
                // Reactivating the barbs still in the target ragdolls her again, and with the
                // flashlight on, a shadowed spot light is drawn.
                session.Select("Reactivate Barbs (2 probes");
                session.Run("wait 40");
                Assert.Contains("SET_PED_TO_RAGDOLL(Ped a_f_y_business_01, 5600", Calls());
                Assert.Contains("DRAW_SPOT_LIGHT_WITH_SHADOW", Calls());
                session.Select("Remove Barbs");
                // Removing the barbs leaves nothing to reactivate, so the label ends in (None).
                Assert.Contains("Reactivate Barbs (None)", session.Screen);
                Close(session);
                Assert.Contains("READY 2/2", session.Screen);

                // With aiming off, walking to (-3, 7) and pressing L must still put Tom Becker
                // into ragdoll.
                session.Run("aim off", "walk -3 7", "press L", "wait 2");
                Assert.True(PedNamed("Tom Becker").IsRagdoll);

                Open(session, "Smart Taser [Ready 2/2]");
                session.Select("Display Placement");
                Assert.DoesNotContain("MENU", session.Screen);
                // A left-button drag from (1660, 880) to (1000, 500) moves the display while the
                // editor shows its banner, and Return saves X as 1000 to Config.ini.
                session.Run("mouse 1660 880", "hold LButton", "wait 2", "mouse 1000 500", "wait 2", "release LButton", "wait 2");
                Assert.Contains("MOVE SMART TASER UI", session.Screen);
                session.Run("press Return");
                Assert.Contains("SmartTaserDisplayX=1000", File.ReadAllText(session.ConfigPath));
            }
        }

        [Fact]
        public void OCSprayAffectsThePedInFrontAndItsDisplayMoves()
        {
            using (GameSession session = Start())
            {
                // The spray is switched on, the player leaves the car, and the spray is then
                // equipped from the menu.
                Open(session, "OC Spray [Inactive]");
                session.Select("OC Spray: Off");
                session.Run("hold F", "wait 40", "release F");
                session.Select("Equip OC Spray");
                Close(session);
                // After walking to (2, 3) and aiming at Lena Ortiz, the canister reads 100%.
                session.Run("walk 2 3", "aim Lena Ortiz", "wait 60");
                Assert.Contains("100% CANISTER", session.Screen);
                // Holding the fire control for 40 frames sprays her; she then appears on screen
                // with face exposure and gets the accuracy call with 5.
                session.Run("hold control 24", "wait 40", "release control 24", "wait 1");
                Assert.Contains("Lena Ortiz", session.Screen);
                Assert.Contains("FACE EXPOSURE", session.Screen);
                Assert.Contains("SET_PED_ACCURACY(Ped a_f_y_business_01, 5)", Calls());

                // The sub menu label now starts with the number of peds affected.
                Open(session, "OC Spray [Affecting 1 (");
                session.Select("Display Placement");
                Assert.DoesNotContain("MENU", session.Screen);
                // Holding control 190 for 10 frames moves the display, Escape leaves the editor
                // and the log records the save; the session is stopped before Config.ini is read.
                session.Run("hold control 190", "wait 10", "release control 190", "press Escape");
                Assert.Contains("OC Spray display position saved.", session.ReadLog());
                session.Stop();
                Assert.Contains("OCSprayDisplayX=1690", File.ReadAllText(session.ConfigPath));
            }
        }

        [Fact]
        public void LidarReadsTheAimedCarLocksAndTakesItsSettings()
        {
            using (GameSession session = Start())
            {
                Open(session, "LIDAR Gun [Inactive]");
                session.Select("LIDAR Gun: Off");
                session.Select("Equip LIDAR Gun");
                Close(session);
                // After 30 frames the LIDAR is ready; aiming at the Sultan shows speed 045 with
                // its plate and model.
                session.Run("wait 30", "aim 4ABC123", "wait 10");
                Assert.Contains("045 @", session.Screen);
                Assert.Contains("4ABC123", session.Screen);
                Assert.Contains("SULTAN", session.Screen);
                // L locks the reading and puts a blip on that car.
                session.Run("press L", "wait 2");
                Assert.Contains("LOCKED", session.Screen);
                Assert.Contains(World.Blips, b => b.Entity == Car("4ABC123"));

                Open(session, "LIDAR Gun [Ready / Locked]");
                // Each item is picked by its current label: units leave mph, over-limit highlight,
                // plate quality and tracking blip go off (the blip goes with it), debug goes on,
                // and scale, volume, distance and weapon each take one step.
                session.Select("Units: mph, ft");
                session.Select("Over-Limit Highlight: On");
                session.Select("Plate Quality: On");
                session.Select("Tracking Blip: On");
                Assert.DoesNotContain(World.Blips, b => b.Entity == Car("4ABC123"));
                session.Select("Debug: Off");
                session.Select("Raise Display Scale: 100%");
                session.Select("Lower Volume: 3");
                session.Select("Raise Max Distance: 305 m");
                session.Select("LIDAR Weapon: WEAPON_VINTAGEPISTOL");
                Assert.Contains("LIDAR Weapon: WEAPON_MARKSMANPISTOL", session.Screen);
                // Re-equipping picks up the new weapon, the marksman pistol, and resetting clears
                // the locked reading.
                session.Select("Equip LIDAR Gun");
                session.Select("Reset Reading (");
                Assert.Contains("Reset Reading (None)", session.Screen);
                session.Select("Display Placement");
                Assert.DoesNotContain("MENU", session.Screen);
                // Once placement is confirmed, a new reading of the truck shows 054 in KPH, and no
                // PLQ line appears with plate quality off.
                session.Run("press Return", "wait 30", "aim 2TRK555", "wait 10");
                Assert.Contains("054 @", session.Screen);
                Assert.Contains("KPH", session.Screen);
                Assert.Contains("Track 54 KPH", session.Screen);
                Assert.DoesNotContain("PLQ", session.Screen);
                // The single steps are saved: scale 100 to 105, volume 3 to 2, and distance 305 to
                // 330 m.
                string ini = File.ReadAllText(session.ConfigPath);
                Assert.Contains("LidarDisplayScale=105", ini);
                Assert.Contains("LidarVolume=2", ini);
                Assert.Contains("LidarMaxDistanceMeters=330", ini);
            }
        }

        [Fact]
        public void MeleeGivesBatonShovesAndSwitchesTheFlashlight()
        {
            using (GameSession session = Start())
            {
                Func<string, bool> carries = name => session.Player.Inventory.Weapons.Contains(new WeaponAsset(name));
                // Leaving the car and pressing O equips the flashlight and switches it on.
                session.Run("wait 2", "hold F", "wait 40", "release F", "press O");
                Assert.Equal(Game.GetHashKey("WEAPON_FLASHLIGHT"), session.Player.Inventory.EquippedWeapon.Asset.Hash);
                Assert.Contains("SET_FLASH_LIGHT_ENABLED(Ped s_m_y_cop_01, True)", Calls());
                Assert.Contains("DRAW_SPOT_LIGHT(", Calls());
                HostControl.NativeCalls.Clear();
                // Opening the menu must not switch the light off, while the Switch Flashlight Now
                // item does.
                session.Run("press LControlKey+O");
                Assert.DoesNotContain("SET_FLASH_LIGHT_ENABLED(Ped s_m_y_cop_01, False)", Calls());
                session.Select("Patrol Tools");
                session.Select("Melee Weapons [On]");
                session.Select("Switch Flashlight Now [O]");
                Assert.Contains("SET_FLASH_LIGHT_ENABLED(Ped s_m_y_cop_01, False)", Calls());

                // Selecting Baton: Off gives the nightstick, and the shove prompt is switched on
                // next.
                Assert.False(carries("WEAPON_NIGHTSTICK"));
                session.Select("Baton: Off");
                session.Select("Baton Shove Prompt: Off");
                Assert.True(carries("WEAPON_NIGHTSTICK"));
                Close(session);
                // With the baton out within reach of Lena Ortiz, the prompt appears, and control
                // 51 shoves her into ragdoll with the shove animation.
                session.Run("weapon WEAPON_NIGHTSTICK", "walk 2.5 3.5", "aim Lena Ortiz");
                Assert.Contains("Press E to shove", session.Screen);
                session.Run("control 51");
                Assert.True(PedNamed("Lena Ortiz").IsRagdoll);
                Assert.Contains("reaction@shove, shove_var_a", Calls());

                Open(session, "Melee Weapons [On]");
                // Switching the whole melee tool off takes away both the baton and the flashlight.
                session.Select("Melee Weapons: On");
                Assert.False(carries("WEAPON_NIGHTSTICK"));
                Assert.False(carries("WEAPON_FLASHLIGHT"));
            }
        }

        [Fact]
        public void SwitchingTheModuleOffStopsEveryTool()
        {
            // Smart taser and LIDAR are switched on through the config, so they are running when
            // the module goes off.
            using (GameSession session = Start("EnableSmartTaser=true;EnableLidarGun=true"))
            {
                // Before the switch-off a strip is laid, the SMART display shows, and the
                // flashlight is carried.
                session.Run("press N", "hold F", "wait 40", "release F", "weapon WEAPON_STUNGUN", "wait 2");
                Assert.Contains("SMART", session.Screen);
                Assert.True(session.Player.Inventory.Weapons.Contains(new WeaponAsset("WEAPON_FLASHLIGHT")));

                session.Run("press LControlKey+O");
                session.Select("Patrol Tools");
                session.Select("Enabled: On");
                Close(session);
                // Afterwards N lays nothing and the earlier strip is gone, as are the display and
                // the flashlight; firing the taser at a ped makes no ragdoll call.
                session.Run("press N", "wait 2");
                Assert.DoesNotContain(World.GetAllEntities(), e => e.Model.Name == "p_ld_stinger_s");
                Assert.DoesNotContain("SMART", session.Screen);
                Assert.False(session.Player.Inventory.Weapons.Contains(new WeaponAsset("WEAPON_FLASHLIGHT")));
                HostControl.NativeCalls.Clear();
                session.Run("aim Lena Ortiz", "control 24", "wait 2");
                Assert.DoesNotContain("RAGDOLL", Calls());
                Assert.False(PedNamed("Lena Ortiz").IsRagdoll);
            }
        }
    }
}
