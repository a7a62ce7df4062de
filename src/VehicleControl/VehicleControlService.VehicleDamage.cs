/*
 * Simulates brake fade and engine damage for the vehicle passed in each tick, plus a small speed
 * readout. Brake heat builds while braking at speed and cools otherwise, and above set levels the
 * brake control is blocked in timed windows. Damage tracking keeps engine, body and fuel-tank
 * health from the previous update, turns any drops into engine health loss, pulls engine health
 * toward a ceiling set by body and tank damage, and limits torque. Heavy updates are throttled by
 * game time, while the blocking and torque steps still run between them. Cached state is reset
 * whenever the tracked vehicle changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        private void ManageBrakeOverheating(Rage.Vehicle vehicle)
        {
            // When the feature is off or the vehicle is ignored, heat is cleared only on a vehicle
            // change, so the same vehicle keeps its heat.
            if (!(_context.Config.VehicleControl.EnableBrakeOverheating && SafeEntity.Exists(vehicle)) || IsBrakeHeatIgnored(vehicle))
            {
                ResetBrakeHeatIfVehicleChanged(vehicle);
                return;
            }

            uint now = Rage.Game.GameTime;
            // The unsigned subtraction is large right after a reset to 0, so the first call after
            // a reset always runs a full update.
            if (now - _lastBrakeHeatUpdate < BrakeHeatUpdateMs)
            {
                // Blocking a control is applied again on every frame between heat updates, so the
                // brake restriction holds for the whole interval.
                ApplyBrakeHeatWeakening(vehicle);
                return;
            }

            _lastBrakeHeatUpdate = now;
            ResetBrakeHeatIfVehicleChanged(vehicle);

            try
            {
                bool brakePressed = Rage.Game.IsControlPressed(0, GameControl.VehicleBrake);
                bool handbrakePressed = Rage.Game.IsControlPressed(0, GameControl.VehicleHandbrake);

                // Heat only builds above 5 m/s with a nonzero gear; reading 210 on control 72 adds
                // 8, and holding the accelerator too adds 5 more, for 13 per update.
                if (brakePressed && vehicle.Speed > 5.0f && GetCurrentGear(vehicle) != 0)
                {
                    _brakeHeat += GetBrakePressure((int)Rage.Native.NativeFunction.Natives.GET_CONTROL_VALUE<int>(0, 72));
                    if (Rage.Game.IsControlPressed(0, GameControl.VehicleAccelerate))
                    {
                        _brakeHeat += 5;
                    }
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                }
                else
                {
                    // Cooling is 10 per update below 2 m/s and 4 when moving, plus 20 in water, so
                    // a stopped car in water sheds 30 per update.
                    int cooling = vehicle.Speed < 2.0f ? 10 : 4;
                    if (IsVehicleInWater(vehicle))
                    {
                        cooling += 20;
                    }
                    _brakeHeat -= cooling;
                }

                // (now / 120) % 4 is zero for one 120 ms window in every 480 ms, so above 1200
                // heat the handbrake drops out for about a quarter of the time.
                if (handbrakePressed && vehicle.Speed > 2.0f && _brakeHeat > 1200 && (now / 120) % 4 == 0)
                {
                    Rage.Game.DisableControlAction(0, GameControl.VehicleHandbrake, true);
                }

                // Clamping to 0 through 12000 keeps cooling from going negative and keeps long
                // braking from piling up heat without limit.
                if (_brakeHeat < 0) _brakeHeat = 0;
                if (_brakeHeat > 12000) _brakeHeat = 12000;

                ApplyBrakeHeatWeakening(vehicle);
            }
            catch
            {
                // Any failure clears the heat rather than leaving a half-updated value.
                _brakeHeat = 0;
            }
        }

        private void ResetBrakeHeatIfVehicleChanged(Rage.Vehicle vehicle)
        {
            // Switching vehicles clears heat and the timer, so heat never carries from one vehicle
            // to another.
            if (!SameVehicle(vehicle, _brakeHeatVehicle))
            {
                _brakeHeatVehicle = vehicle;
                _brakeHeat = 0;
                _lastBrakeHeatUpdate = 0;
            }
        }

        private void ApplyBrakeHeatWeakening(Rage.Vehicle vehicle)
        {
            // Below the warm threshold nothing is blocked; the three branches then go from always
            // blocked, to half the time, to one 120 ms window in every 600 ms.
            if (!SafeEntity.Exists(vehicle) || _brakeHeat < BrakeHeatWarmThreshold)
            {
                return;
            }

            try
            {
                uint now = Rage.Game.GameTime;

                if (_brakeHeat >= BrakeHeatCriticalThreshold)
                {
                    Rage.Game.DisableControlAction(0, GameControl.VehicleBrake, true);
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                }
                else if (_brakeHeat >= BrakeHeatHotThreshold && (now / 120) % 2 == 0)
                {
                    Rage.Game.DisableControlAction(0, GameControl.VehicleBrake, true);
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                }
                else if ((now / 120) % 5 == 0)
                {
                    Rage.Game.DisableControlAction(0, GameControl.VehicleBrake, true);
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_BRAKE_LIGHTS(vehicle, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a raw brake control reading to heat gained per update: above 230 gives 10, 181
        /// through 205 gives 6, and 155 or less gives 2.
        /// </summary>
        private static int GetBrakePressure(int pressure)
        {
            if (pressure > 230) return 10;
            if (pressure > 205) return 8;
            if (pressure > 180) return 6;
            if (pressure > 155) return 4;
            return 2;
        }

        private void ManageVehicleDamage(Rage.Vehicle vehicle)
        {
            // Unlike brake heat, disabling clears every damage baseline, so turning the feature
            // back on starts from fresh readings.
            if (!(_context.Config.VehicleControl.EnableVehicleDamageSystem && SafeEntity.Exists(vehicle)) || IsDamageIgnored(vehicle))
            {
                ResetDamageState();
                return;
            }

            uint now = Rage.Game.GameTime;
            if (now - _lastDamageUpdate < DamageUpdateMs)
            {
                ApplyEngineTorqueLimit(vehicle);
                return;
            }

            _lastDamageUpdate = now;

            try
            {
                float currentEngineHealth = vehicle.EngineHealth;
                float currentBodyHealth = GetBodyHealth(vehicle);
                float currentPetrolTankHealth = vehicle.FuelTankHealth;

                // A new vehicle takes two full updates before damage is mapped: this branch and
                // the priming branch below each record a baseline and return.
                if (!SameVehicle(vehicle, _damageVehicle))
                {
                    _damageVehicle = vehicle;
                    _damagePrimed = false;
                    _lastEngineHealth = currentEngineHealth;
                    _lastBodyHealth = currentBodyHealth;
                    _lastPetrolTankHealth = currentPetrolTankHealth;
                    return;
                }

                if (!_damagePrimed)
                {
                    _damagePrimed = true;
                    _lastEngineHealth = currentEngineHealth;
                    _lastBodyHealth = currentBodyHealth;
                    _lastPetrolTankHealth = currentPetrolTankHealth;
                    return;
                }

                float engineDelta = Math.Max(0.0f, _lastEngineHealth - currentEngineHealth);
                float bodyDelta = Math.Max(0.0f, _lastBodyHealth - currentBodyHealth);
                float tankDelta = Math.Max(0.0f, _lastPetrolTankHealth - currentPetrolTankHealth);
                float classMultiplier = GetDamageClassMultiplier(vehicle);

                // The largest weighted drop wins rather than a sum. With an engine drop of 20 at
                // factor 2 (40) and a body drop of 50 at factor 0.5 (25), mapped damage is 40, or
                // 50 with a class multiplier of 1.25.
                float mappedDamage = Math.Max(engineDelta * _context.Config.VehicleControl.DamageFactorEngine,
                    Math.Max(bodyDelta * _context.Config.VehicleControl.DamageFactorBody,
                        tankDelta * _context.Config.VehicleControl.DamageFactorPetrolTank));
                mappedDamage *= classMultiplier;

                float targetEngineHealth = currentEngineHealth;

                if (mappedDamage > 0.01f)
                {
                    // If mapped damage exceeds current health, the target becomes min(last -
                    // engineDelta, CascadingFailureThreshold / 5), so a big hit lands at a fifth
                    // of the cascading threshold instead of below zero.
                    if (mappedDamage > currentEngineHealth)
                    {
                        mappedDamage = Math.Max(engineDelta, _lastEngineHealth - (_context.Config.VehicleControl.CascadingFailureThreshold / 5.0f));
                    }

                    // Damage is subtracted from the previous engine health, not the current one,
                    // so the game's own drop is replaced by the mapped value rather than counted
                    // twice.
                    targetEngineHealth = _lastEngineHealth - mappedDamage;
                }

                float visibleEngineHealthCap = GetVisibleDamageEngineCap(currentBodyHealth, currentPetrolTankHealth);
                // Engine health above the damage ceiling is pulled down by 28% of the gap per
                // update, at least 2 and at most 55. For example, a target of 900 with body health
                // 600 (ceiling 650) loses min(70, 55) = 55, to 845.
                if (targetEngineHealth > visibleEngineHealthCap)
                {
                    float correction = Math.Max(2.0f, (targetEngineHealth - visibleEngineHealthCap) * 0.28f);
                    // A class multiplier of 0 makes this correction zero, so those classes never
                    // close the gap.
                    correction *= classMultiplier;
                    if (correction > 55.0f) correction = 55.0f;
                    targetEngineHealth -= correction;
                }

                // Slow wear while driving applies only between the degrading threshold plus 5 and
                // 950, with the engine on and speed above 2 m/s.
                if (targetEngineHealth > (_context.Config.VehicleControl.DegradingFailureThreshold + 5.0f)
                    && targetEngineHealth < 950.0f && vehicle.IsEngineOn && vehicle.Speed > 2.0f)
                {
                    targetEngineHealth -= 0.055f * _context.Config.VehicleControl.DegradingHealthSpeedFactor;
                }

                if (targetEngineHealth < _context.Config.VehicleControl.CascadingFailureThreshold && vehicle.IsEngineOn && vehicle.Speed > 2.0f)
                {
                    targetEngineHealth -= 0.14f * _context.Config.VehicleControl.CascadingFailureSpeedFactor;
                }

                // EngineSafeGuard is the floor for every step above, so none of them can push
                // engine health lower.
                if (targetEngineHealth < _context.Config.VehicleControl.EngineSafeGuard)
                {
                    targetEngineHealth = _context.Config.VehicleControl.EngineSafeGuard;
                }

                // Writes only when the change is larger than 0.01, which avoids setting the value
                // again when nothing moved.
                if (Math.Abs(targetEngineHealth - currentEngineHealth) > 0.01f)
                {
                    vehicle.EngineHealth = targetEngineHealth;
                }

                ApplyEngineTorqueLimit(vehicle);
                if (ShouldForceVehicleBreakdown(vehicle))
                {
                    BreakVehicleDown(vehicle);
                }

                // Baselines are read back from the vehicle after the writes and a possible
                // breakdown, so the next delta measures only new damage.
                _lastEngineHealth = vehicle.EngineHealth;
                _lastBodyHealth = GetBodyHealth(vehicle);
                _lastPetrolTankHealth = vehicle.FuelTankHealth;
            }
            catch
            {
                // On any failure all baselines are cleared, and the next two updates record fresh
                // ones.
                ResetDamageState();
            }
        }

        private void ApplyEngineTorqueLimit(Rage.Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.EnableVehicleDamageSystem || !SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                // Full torque is kept at 90% drive health and above. Engine 600, body 800 and tank
                // 1000 give min(60, 77, 98) = 60%, so 0.18 + 0.6 * 0.82 = 0.672, which the 700
                // rule (0.78) leaves unchanged.
                float driveHealthPercent = GetDriveHealthPercent(vehicle);
                float torqueMultiplier = 1.0f;
                if (driveHealthPercent < 90.0f)
                {
                    torqueMultiplier = 0.18f + ((driveHealthPercent / 100.0f) * 0.82f);
                }

                float bodyHealth = GetBodyHealth(vehicle);
                float tankHealth = vehicle.FuelTankHealth;
                // Each health band sets a torque ceiling from whichever of the three readings is
                // lowest, so one badly damaged part is enough to lower it.
                if (bodyHealth <= 700.0f || vehicle.EngineHealth <= 700.0f || tankHealth <= 700.0f)
                {
                    torqueMultiplier = Math.Min(torqueMultiplier, 0.78f);
                }
                if (bodyHealth <= 500.0f || vehicle.EngineHealth <= 500.0f || tankHealth <= 500.0f)
                {
                    torqueMultiplier = Math.Min(torqueMultiplier, 0.48f);
                }
                if (bodyHealth <= 375.0f || vehicle.EngineHealth <= 375.0f || tankHealth <= 375.0f)
                {
                    torqueMultiplier = Math.Min(torqueMultiplier, 0.24f);
                }

                if (torqueMultiplier < 0.14f) torqueMultiplier = 0.14f;
                if (torqueMultiplier > 1.0f) torqueMultiplier = 1.0f;

                Rage.Native.NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(vehicle, torqueMultiplier);
            }
            catch
            {
            }
        }

        private void ReleaseExternalRepairLockIfHealthy(Rage.Vehicle vehicle)
        {
            // Skips the vehicle recorded in _manualEngineOffVehicle, so its engine is not
            // restarted here.
            if (!(_context.Config.VehicleControl.EnableVehicleDamageSystem && SafeEntity.Exists(vehicle)) || IsDamageIgnored(vehicle) || SameVehicle(_manualEngineOffVehicle, vehicle))
            {
                return;
            }

            try
            {
                float engineHealth = vehicle.EngineHealth;
                float bodyHealth = GetBodyHealth(vehicle);
                float tankHealth = vehicle.FuelTankHealth;
                bool healthyEnough = engineHealth >= 650.0f && bodyHealth >= 650.0f && tankHealth >= 600.0f && !ShouldForceVehicleBreakdown(vehicle);

                if (!healthyEnough)
                {
                    return;
                }

                // Clears the undriveable state, restores full torque and restarts the engine only
                // when all three healths pass and no breakdown rule applies.
                vehicle.IsDriveable = true;
                Rage.Native.NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(vehicle, false);
                Rage.Native.NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(vehicle, 1.0f);
                if (!vehicle.IsEngineOn)
                {
                    vehicle.IsEngineOn = true;
                    Rage.Native.NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, true, true, false);
                }

                // The repaired values are stored as a primed baseline for this vehicle, so later
                // deltas are measured from the repaired state.
                _damageVehicle = vehicle;
                _damagePrimed = true;
                _lastEngineHealth = engineHealth;
                _lastBodyHealth = bodyHealth;
                _lastPetrolTankHealth = tankHealth;
            }
            catch
            {
            }
        }

        private void ResetDamageState()
        {
            _damageVehicle = null;
            _damagePrimed = false;
            // Baselines of 1000 with no vehicle make the next update treat any vehicle as new and
            // record fresh readings.
            _lastEngineHealth = 1000.0f;
            _lastBodyHealth = 1000.0f;
            _lastPetrolTankHealth = 1000.0f;
        }

        private static float GetDamageClassMultiplier(Rage.Vehicle vehicle)
        {
            // A return of 0 turns off mapped damage and the ceiling correction for those classes;
            // the other listed classes take more or less damage.
            int vehicleClass = GetVehicleClass(vehicle);
            if (vehicleClass == 18) return 0.95f;
            if (vehicleClass == 8 || vehicleClass == 9) return 1.25f;
            if (vehicleClass == 15 || vehicleClass == 16 || vehicleClass == 14) return 0f;
            return 1.0f;
        }

        private static float GetVisibleDamageEngineCap(float bodyHealth, float tankHealth)
        {
            float fromBody = GetEngineCapFromBodyHealth(bodyHealth);
            float fromTank = GetEngineCapFromTankHealth(tankHealth);
            // The stricter of the body and tank ceilings wins. Body 600 gives 650 and tank 400
            // gives 470, so the ceiling is 470.
            return Math.Min(fromBody, fromTank);
        }

        private static float GetEngineCapFromBodyHealth(float bodyHealth)
        {
            if (bodyHealth <= 250.0f) return 220.0f;
            if (bodyHealth <= 350.0f) return 285.0f;
            if (bodyHealth <= 500.0f) return 430.0f;
            if (bodyHealth <= 700.0f) return 650.0f;
            if (bodyHealth <= 850.0f) return 825.0f;
            return 1000.0f;
        }

        private static float GetEngineCapFromTankHealth(float tankHealth)
        {
            if (tankHealth <= 220.0f) return 220.0f;
            if (tankHealth <= 350.0f) return 320.0f;
            if (tankHealth <= 500.0f) return 470.0f;
            if (tankHealth <= 700.0f) return 690.0f;
            return 1000.0f;
        }

        private static float GetDriveHealthPercent(Rage.Vehicle vehicle)
        {
            try
            {
                // Body and tank are scaled down and shifted up (body * 0.9 + 5, tank * 0.95 + 3),
                // so they weigh a little less than the engine. A failure returns 100, which leaves
                // torque unlimited.
                float engine = Clamp((vehicle.EngineHealth / 1000.0f) * 100.0f, 0.0f, 100.0f);
                float body = Clamp((GetBodyHealth(vehicle) / 1000.0f) * 100.0f, 0.0f, 100.0f);
                float tank = Clamp((vehicle.FuelTankHealth / 1000.0f) * 100.0f, 0.0f, 100.0f);
                return Math.Min(engine, Math.Min((body * 0.9f) + 5.0f, (tank * 0.95f) + 3.0f));
            }
            catch
            {
                return 100.0f;
            }
        }

        private static bool ShouldForceVehicleBreakdown(Rage.Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                float engineHealth = vehicle.EngineHealth;
                float bodyHealth = GetBodyHealth(vehicle);
                float tankHealth = vehicle.FuelTankHealth;

                // Any one part at a critical level forces a breakdown, and mixed mid-level damage
                // does too. For example, body 400 with engine 370 trips the 420/375 rule.
                if (engineHealth <= 235.0f) return true;
                if (bodyHealth <= 260.0f) return true;
                if (tankHealth <= 225.0f) return true;
                if (bodyHealth <= 350.0f && (engineHealth <= 520.0f || tankHealth <= 650.0f)) return true;
                if (bodyHealth <= 420.0f && engineHealth <= 375.0f) return true;
                if (tankHealth <= 325.0f && engineHealth <= 500.0f) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void DrawMiniSpeedIndicator(Rage.Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.ShowMiniSpeedIndicator || !SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                // Speed is multiplied by MphPerMeterPerSecond and rounded to the nearest whole
                // number before it is drawn at a fixed spot.
                int mph = (int)Math.Round(vehicle.Speed * MphPerMeterPerSecond);
                DrawText(0.168f, 0.845f, mph + " MPH", 0.3f);
            }
            catch
            {
            }
        }
    }
}
