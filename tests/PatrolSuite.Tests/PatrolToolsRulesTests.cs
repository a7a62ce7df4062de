/*
 * Exercises the Patrol Tools equipment in the same host world. It uses Start, Car, PedNamed, Open,
 * Close, Calls and WaitFor, imported from PatrolToolsTests by the static using. Tests read the
 * drawn frame, the messages, the log, and the text Calls returns, which includes entries such as
 * SET_PED_ACCURACY. From these they check lidar readings and locks, taser cartridges, OC spray
 * exposure, spike strip bursts and where a long weapon is stowed.
 */
using System.Linq;
using Rage;
using Xunit;
using static PatrolSuite.Tests.PatrolToolsTests;

namespace PatrolSuite.Tests
{
    /// <summary>The rules the Patrol Tools jobs rest on.</summary>
    public class PatrolToolsRulesTests
    {
        /// <summary>
        /// The sultan held 61 m ahead of the player, its speedometer at the given m/s; the pounder
        /// behind stops, so it never passes into the beam.
        /// </summary>
        private static Vehicle ParkSultan(float metresPerSecond, float y = 61f)
        {
            Car("2TRK555").Velocity = Vector3.Zero;
            Vehicle sultan = Car("4ABC123");
            // A frozen position keeps the distance fixed, while the velocity still sets the speed
            // that is read.
            sultan.IsPositionFrozen = true;
            sultan.Position = new Vector3(0f, y, 0f);
            sultan.Velocity = new Vector3(0f, metresPerSecond, 0f);
            return sultan;
        }

        [Fact]
        public void LidarReadsSpeedAndDistanceInEitherUnitWithinItsRangeAndFlagsOverLimit()
        {
            using (GameSession session = Start("EnableLidarGun=true"))
            {
                // At 61 m and 20 m/s the lidar reads 045 mph and 200 ft (61 x 3.281 = 200.1), with
                // no OVER flag.
                Vehicle sultan = ParkSultan(20f);
                session.Run("weapon WEAPON_VINTAGEPISTOL", "wait 30", "aim 4ABC123", "wait 10");
                Assert.Contains("045 @", session.Screen);
                Assert.Contains("200 ft @", session.Screen);
                Assert.DoesNotContain("OVER", session.Screen);

                // At 30 m/s the reading becomes 067 mph, and this one is flagged OVER.
                sultan.Velocity = new Vector3(0f, 30f, 0f);
                session.Run("wait 10");
                Assert.Contains("067 @", session.Screen);
                Assert.Contains("OVER", session.Screen);

                Open(session, "LIDAR Gun [Ready]");
                // Choosing the item that reads mph, ft switches units, so 30 m/s then reads 108 (x
                // 3.6) and the distance reads 61 m.
                session.Select("Units: mph, ft");
                Close(session);
                session.Run("wait 10");
                Assert.Contains("108 @", session.Screen);
                Assert.Contains("61 m @", session.Screen);

                // At 400 m the sultan is out of range, so no speed shows and the display reads NO
                // TARGET.
                ParkSultan(20f, 400f);
                session.Run("aim 4ABC123", "wait 10");
                Assert.Contains("--- @", session.Screen);
                Assert.Contains("NO TARGET", session.Screen);
            }
        }

        [Fact]
        public void LidarLocksByKeyOrOverTheAutoLimitHoldsAndUnlocks()
        {
            using (GameSession session = Start("EnableLidarGun=true;LidarLockOnEnabled=false;LidarAutoLockEnabled=true"))
            {
                Vehicle sultan = ParkSultan(20f);
                // Game time past the auto lock cool-down, as in a running game.
                session.Run("wait 100", "weapon WEAPON_VINTAGEPISTOL", "wait 30", "aim 4ABC123", "wait 10", "press L", "wait 5");
                // With Lock-On off, pressing L shows the auto limit and a live reading rather than
                // a lock.
                Assert.Contains("AUTO > 55 MPH", session.Screen);
                Assert.Contains("LIVE @", session.Screen);

                // Going to 67 mph passes the 55 mph auto limit and the reading locks; a later L
                // releases it.
                sultan.Velocity = new Vector3(0f, 30f, 0f);
                session.Run("wait 10");
                Assert.Contains("LOCKED", session.Screen);
                session.Run("press L", "wait 2");
                Assert.DoesNotContain("LOCKED", session.Screen);
                sultan.Velocity = new Vector3(0f, 20f, 0f);

                // The prefix leaves out the closing bracket, so it matches whatever follows Ready.
                Open(session, "LIDAR Gun [Ready");
                session.Select("Lock-On: Off");
                session.Select("Auto Lock: On");
                Close(session);
                // With Lock-On on and auto lock off, L locks the 045 reading by hand. The lock
                // holds after aiming stops, and 150 waits later the lidar display is gone.
                session.Run("wait 10", "press L", "wait 2", "aim off", "wait 200");
                Assert.Contains("LOCKED", session.Screen);
                Assert.Contains("045 @", session.Screen);
                session.Run("wait 150");
                Assert.DoesNotContain("LIDAR", session.Screen);
            }
        }

        [Fact]
        public void TaserProbesCartridgesMissesDryFireAndReload()
        {
            using (GameSession session = Start("EnableSmartTaser=true;SmartTaserBaseSuccessPercent=100"))
            {
                // The wait and holding F get the player out of the car. At 100 percent success,
                // the first trigger pull issues the ragdoll call on the target ped.
                session.Run("wait 120", "hold F", "wait 40", "release F", "weapon WEAPON_STUNGUN", "aim Lena Ortiz", "control 24", "wait 2");
                Assert.Contains("SET_PED_TO_RAGDOLL(Ped a_f_y_business_01, 4300, 4300", Calls());
                // A second pull leaves one of two cartridges ready.
                session.Run("control 24", "wait 2");
                Assert.Contains("READY 1/2", session.Screen);

                // After the player walks away, the messages report the barbs ripped out and the
                // probes read empty.
                session.Run("walk -2 -3", "wait 2");
                Assert.Contains("Smart Taser - barbs ripped out.", session.Messages);
                Assert.Contains("PROBES --", session.Screen);

                // Aiming at a car gives a miss that uses the last cartridge, and a pull on the
                // empty taser then gives the reload message.
                session.Run("wait 60", "aim 4ABC123", "control 24", "wait 2");
                Assert.Contains("Smart Taser - prongs missed.", session.Messages);
                Assert.Contains("EMPTY", session.Screen);
                session.Run("wait 60", "control 24", "wait 2");
                Assert.Contains("Smart Taser - Cartridge empty. Return to a police vehicle to reload.", session.Messages);

                // Back at the police car, F enters it and refills both cartridges.
                session.Run("aim off", "walk -1.6 0", "press F", "wait 2");
                Assert.Same(Car("LSPD 042"), session.Player.CurrentVehicle);
                Assert.Contains("READY 2/2", session.Screen);
            }
        }

        [Fact]
        public void OCSprayExposureBuildsBlindsResolvesAndRecoversAndBlowsBackUpClose()
        {
            using (GameSession session = Start("EnableOCSpray=true;OCSprayRecoverySeconds=3"))
            {
                Ped lena = PedNamed("Lena Ortiz");
                // The first spray comes from further off: MIST shows, but the ped does not yet
                // block events.
                session.Run("hold F", "wait 40", "release F", "weapon WEAPON_OCSPRAY", "walk 3 1", "aim Lena Ortiz", "wait 60");
                session.Run("hold control 24", "wait 20", "release control 24", "wait 1");
                Assert.Contains("MIST", session.Screen);
                Assert.False(lena.BlockPermanentEvents);

                // Closer in, a short burst makes the ped block events without changing accuracy. A
                // long burst sets accuracy to 5 and drops the canister below full.
                session.Run("walk 2 3", "aim Lena Ortiz", "hold control 24", "wait 3", "release control 24", "wait 1");
                Assert.True(lena.BlockPermanentEvents);
                Assert.DoesNotContain("SET_PED_ACCURACY(Ped a_f_y_business_01", Calls());
                session.Run("hold control 24", "wait 120", "release control 24", "wait 1");
                Assert.Contains("SET_PED_ACCURACY(Ped a_f_y_business_01, 5)", Calls());
                Assert.DoesNotContain("100% CANISTER", session.Screen);

                // With recovery at 3 seconds, the ped curses and stops blocking events within 1200
                // waits, and accuracy is set back to 35 within 250 more.
                Assert.True(WaitFor(session, () => lena.LastSpeech == "GENERIC_CURSE_HIGH", 1200));
                Assert.False(lena.BlockPermanentEvents);
                Assert.DoesNotContain("SET_PED_ACCURACY(Ped a_f_y_business_01, 35)", Calls());
                Assert.True(WaitFor(session, () => Calls().Contains("SET_PED_ACCURACY(Ped a_f_y_business_01, 35)"), 250));

                // Spraying from very close causes blowback, which is logged and applies the blur
                // time-cycle modifier.
                session.Run("walk 3 4.4", "aim Lena Ortiz", "hold control 24", "wait 60", "release control 24");
                Assert.Contains("OC Spray blowback detected.", session.ReadLog());
                Assert.Contains("SET_TIMECYCLE_MODIFIER(hud_def_blur)", Calls());

                // Entering the police car again replaces the canister.
                session.Run("walk -1.6 0", "press F", "wait 2");
                Assert.Contains("OC Spray canister replaced.", session.ReadLog());
            }
        }

        [Fact]
        public void SpikeStripBurstsOnlyWheelsCrossingItsLineAndSparesTheOfficersFreshStrip()
        {
            using (GameSession session = Start())
            {
                Vehicle police = session.Player.CurrentVehicle;
                Vehicle pounder = Car("2TRK555");
                Vehicle blista = Car("7XYZ890");
                // The pounder is moved to x -2.3, so only some of its wheels cross the strip's
                // line; the blista runs at x -5, alongside.
                pounder.Position = new Vector3(-2.3f, pounder.Position.Y, 0f);
                blista.Position = new Vector3(-5f, -25f, 0f);
                blista.Velocity = new Vector3(0f, 15f, 0f);
                // N lays the strip from the car.
                session.Run("press N");
                // A U-turn: the officer drives back over the strip just laid.
                police.Heading = 180f;
                session.Run("hold W", "wait 150", "release W", "wait 30");
                // All three vehicles end past the strip line: the police car to the south, the
                // other two to the north.
                Assert.True(police.Position.Y < -8f && pounder.Position.Y > 0f && blista.Position.Y > 0f);
                // Of the pounder's six wheels, only the second and sixth burst.
                Assert.Equal(new[] { false, true, false, false, false, true }, pounder.Wheels.Select(w => w.IsBurst));
                Assert.DoesNotContain(police.Wheels, w => w.IsBurst);
                Assert.DoesNotContain(blista.Wheels, w => w.IsBurst);

                // After N, leaving the car and N again, exactly one strip entity exists.
                session.Run("press N", "hold F", "wait 40", "release F", "press N");
                Entity strip = World.GetAllEntities().Single(e => e.Model.Name == "p_ld_stinger_s");
                // Laid on foot, it sits 1.5 m ahead of the player, checked to three decimal
                // places.
                Assert.Equal(1.5f, session.Player.GetPositionOffset(strip.Position).Y, 3);
            }
        }

        /// <summary>
        /// Front with the right hand gives 0.18 m forward, a 180 turn and -195 tilt. Back with the
        /// left hand gives -0.19 m, 0 and 165. Side with no hand gives the same values as Back
        /// left.
        /// </summary>
        [Theory]
        [InlineData("Front", "Right", 0.18f, 180f, -195f)]
        [InlineData("Back", "Left", -0.19f, 0f, 165f)]
        [InlineData("Side", "", -0.19f, 0f, 165f)]
        public void StowPositionAndHandednessPickTheOffsetAndTurn(string position, string hand, float offsetY, float turn, float tilt)
        {
            using (GameSession session = Start("LongWeaponStowPosition=" + position + ";LongWeaponStowHandedness=" + hand))
            {
                // Drawing the shotgun and then going unarmed leaves it stowed, attached to the
                // player.
                session.Run("weapon WEAPON_PUMPSHOTGUN", "weapon WEAPON_UNARMED", "wait 2");
                Weapon stowed = World.GetAllEntities().OfType<Weapon>().Single(w => w.AttachedTo == session.Player);
                Assert.Equal(offsetY, session.Player.GetPositionOffset(stowed.Position).Y, 3);
                Assert.Equal(turn, stowed.AttachedRotation.Pitch);
                Assert.Equal(tilt, stowed.AttachedRotation.Roll);
            }
        }
    }
}
