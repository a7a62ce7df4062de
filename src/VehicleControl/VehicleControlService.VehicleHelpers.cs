/*
 * Vehicle helpers that wrap game native calls in try/catch so that failures fall back to fixed
 * defaults: gear 1, class -1, heading 0, or false. The class lookup drives the aircraft, boat,
 * bicycle/train, brake-heat and damage filters. The window helpers share _windowVehicle and
 * _windowDown: EnsureWindowVehicle wipes the recorded window states whenever the driven vehicle
 * changes, and SetWindowDown records each change. Steering retention keeps the last vehicle and
 * angle across ticks, and ResetRuntimeState returns all of the service's per-session fields to
 * their idle values.
 */
using System;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        /// <summary>
        /// Reads the gear from the game; if the native call throws, it returns 1 so callers still
        /// get a usable gear.
        /// </summary>
        private static int GetCurrentGear(Vehicle vehicle)
        {
            try
            {
                return NativeFunction.Natives.GET_VEHICLE_CURRENT_GEAR<int>(vehicle);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// A class of -1 (vehicle missing or lookup failed) falls to the default branch, so brake
        /// heat is then not ignored.
        /// </summary>
        private static bool IsBrakeHeatIgnored(Vehicle vehicle)
        {
            int vehicleClass = GetVehicleClass(vehicle);
            switch (vehicleClass)
            {
                case 11: return true; // Utility
                case 13: return true; // Cycles
                case 14: return true; // Boats
                case 15: return true; // Helicopters
                case 16: return true; // Planes
                case 19: return true; // Military
                case 21: return true; // Trains
                default: return false;
            }
        }

        /// <summary>
        /// Shares the same class lookup as IsBrakeHeatIgnored, but Utility (11) and Military (19)
        /// are not in this list, so those vehicles still take damage handling.
        /// </summary>
        private static bool IsDamageIgnored(Vehicle vehicle)
        {
            int vehicleClass = GetVehicleClass(vehicle);
            switch (vehicleClass)
            {
                case 13: return true; // Cycles
                case 14: return true; // Boats
                case 15: return true; // Helicopters
                case 16: return true; // Planes
                case 21: return true; // Trains
                default: return false;
            }
        }

        /// <summary>
        /// When the player passes no vehicle or one that no longer exists, the player's current
        /// vehicle is used instead. The method acts only when the player sits in the front
        /// passenger seat and task 165 is active. Tasks are cleared before the ped is set back into
        /// that seat, so the seat placement is not undone by the running task. Any native failure
        /// is swallowed.
        /// </summary>
        private void PreventSeatShuffle(Ped player, Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.PreventSeatShuffle || !SafeEntity.Exists(player))
            {
                return;
            }

            if (!SafeEntity.Exists(vehicle))
            {
                if (player.IsInAnyVehicle(false))
                {
                    vehicle = player.CurrentVehicle;
                }
            }

            if (!SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                Ped frontPassenger = vehicle.GetPedOnSeat(FrontPassengerSeatIndex);
                bool playerInFrontPassengerSeat = SafeEntity.Exists(frontPassenger) && frontPassenger == player;
                if (!playerInFrontPassengerSeat)
                {
                    return;
                }

                bool seatShuffling = NativeFunction.Natives.GET_IS_TASK_ACTIVE<bool>(player, 165);
                if (!seatShuffling)
                {
                    return;
                }

                NativeFunction.Natives.SET_PED_CONFIG_FLAG(player, 184, true);
                player.Tasks.ClearImmediately();
                NativeFunction.Natives.SET_PED_INTO_VEHICLE(player, vehicle, FrontPassengerSeatIndex);
            }
            catch
            {
            }
        }

        /// <summary>
        /// First step: while the player drives, the current angle is snapped and remembered. For
        /// example, 25 becomes 40, -30 becomes -40, and 12 stays 12 and is stored. An angle of 3 is
        /// not stored, so the earlier memory survives. Second step: the remembered angle is written
        /// back once the player is out of every vehicle or the vehicle has stopped.
        /// </summary>
        private void MaintainSteeringRetention(Ped player, Vehicle vehicle)
        {
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            if (SafeEntity.Exists(vehicle) && IsPlayerDriver(player, vehicle))
            {
                try
                {
                    float steeringAngle = vehicle.SteeringAngle;
                    if (steeringAngle > 20f) steeringAngle = 40f; else if (steeringAngle < -20f) steeringAngle = -40f;
                    if (Math.Abs(steeringAngle) > 5.0f)
                    {
                        // The remembered vehicle is kept after the player leaves it, which is what
                        // lets the second step still reach it.
                        _rememberedSteeringVehicle = vehicle;
                        _rememberedSteeringAngle = steeringAngle;
                    }
                }
                catch
                {
                }
            }

            if (SafeEntity.Exists(_rememberedSteeringVehicle))
            {
                try
                {
                    bool wasExiting = !player.IsInAnyVehicle(false);
                    bool isStationary = NativeFunction.Natives.IS_VEHICLE_STOPPED<bool>(_rememberedSteeringVehicle);

                    // The saved angle is reapplied on every call while this condition holds, so
                    // the wheels stay turned instead of straightening.
                    if (wasExiting || isStationary)
                    {
                        _rememberedSteeringVehicle.SteeringAngle = _rememberedSteeringAngle;
                    }
                }
                catch
                {
                    // Forgetting the vehicle when it fails stops the same error from being retried
                    // on every later call.
                    _rememberedSteeringVehicle = null;
                }
            }
        }

        /// <summary>
        /// Flips the locally recorded state, not the state read back from the game. A first toggle
        /// on index 0 after EnsureWindowVehicle has cleared the states therefore rolls that window
        /// down.
        /// </summary>
        private void ToggleWindow(int index)
        {
            Vehicle vehicle = GetCurrentDriverVehicle();
            // Only indexes 0 to 3 are accepted, which guards the _windowDown array access below.
            if (!CanUseWindowControls(vehicle) || index < 0 || index >= 4)
            {
                return;
            }

            EnsureWindowVehicle(vehicle);
            SetWindowDown(vehicle, index, !_windowDown[index]);
        }

        /// <summary>
        /// Window controls need the config switch, an existing vehicle, and a vehicle that is not
        /// an aircraft, bicycle or train.
        /// </summary>
        private bool CanUseWindowControls(Vehicle vehicle)
        {
            return _context.Config.VehicleControl.EnableWindowControls && SafeEntity.Exists(vehicle) && IsVehicleSupported(vehicle);
        }

        /// <summary>
        /// Returns null unless the local player is in a vehicle and is its driver, so a passenger
        /// never gets a vehicle back.
        /// </summary>
        private Vehicle GetCurrentDriverVehicle()
        {
            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || !player.IsInAnyVehicle(false))
            {
                return null;
            }

            Vehicle vehicle = player.CurrentVehicle;
            if (!SafeEntity.Exists(vehicle) || !IsPlayerDriver(player, vehicle))
            {
                return null;
            }

            return vehicle;
        }

        /// <summary>
        /// SameVehicle is false when either side is missing, so the first call after a reset
        /// (_windowVehicle null) also clears the window states.
        /// </summary>
        private void EnsureWindowVehicle(Vehicle vehicle)
        {
            if (!SameVehicle(vehicle, _windowVehicle))
            {
                _windowVehicle = vehicle;
                ClearWindowState();
            }
        }

        private void SetWindowDown(Vehicle vehicle, int index, bool down)
        {
            if (!SafeEntity.Exists(vehicle) || index < 0 || index >= 4)
            {
                return;
            }

            try
            {
                if (down)
                {
                    NativeFunction.Natives.ROLL_DOWN_WINDOW(vehicle, index);
                }
                else
                {
                    NativeFunction.Natives.ROLL_UP_WINDOW(vehicle, index);
                }

                // The state is recorded only after the roll call returns without throwing, so a
                // failed call leaves the recorded state unchanged.
                _windowDown[index] = down;
            }
            catch
            {
            }
        }

        private void ClearWindowState()
        {
            for (int i = 0; i < _windowDown.Length; i++)
            {
                _windowDown[i] = false;
            }
        }

        /// <summary>
        /// Returns true only when the config option is on and the game reports the vehicle as
        /// invincible. Any failure counts as not blocked.
        /// </summary>
        private bool IsSeatbeltBlockedByVehicleSafety(Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.DisableSeatbeltIfVehicleGodMode || !SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                return NativeFunction.Natives.GET_ENTITY_INVINCIBLE<bool>(vehicle);
            }
            catch
            {
                return false;
            }
        }

        private static bool CanInterceptVehicleExit(Vehicle vehicle)
        {
            return SafeEntity.Exists(vehicle) && !IsAircraft(vehicle);
        }

        /// <summary>
        /// A missing entity or a throwing Driver lookup both yield false rather than an exception.
        /// </summary>
        private static bool IsPlayerDriver(Ped player, Vehicle vehicle)
        {
            try
            {
                return SafeEntity.Exists(player) && SafeEntity.Exists(vehicle) && vehicle.Driver == player;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsVehicleSupported(Vehicle vehicle)
        {
            return SafeEntity.Exists(vehicle) && !IsAircraft(vehicle) && !IsBicycleOrTrain(vehicle);
        }

        private static bool SameVehicle(Vehicle left, Vehicle right)
        {
            return SafeEntity.Exists(left) && SafeEntity.Exists(right) && left == right;
        }

        private static bool IsAircraft(Vehicle vehicle)
        {
            int vehicleClass = GetVehicleClass(vehicle);
            return vehicleClass == 15 || vehicleClass == 16;
        }

        private static bool IsBoat(Vehicle vehicle)
        {
            return GetVehicleClass(vehicle) == 14;
        }

        private static bool IsBicycleOrTrain(Vehicle vehicle)
        {
            int vehicleClass = GetVehicleClass(vehicle);
            return vehicleClass == 13 || vehicleClass == 21;
        }

        /// <summary>
        /// -1 stands for "no class". It matches none of the class checks in this file, so every Is*
        /// filter returns false for it.
        /// </summary>
        private static int GetVehicleClass(Vehicle vehicle)
        {
            try
            {
                if (!SafeEntity.Exists(vehicle))
                {
                    return -1;
                }

                return NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Tries the Heading property first, then the native heading call, and finally falls back
        /// to 0.
        /// </summary>
        private static float GetHeading(Entity entity)
        {
            try
            {
                return entity.Heading;
            }
            catch
            {
                try
                {
                    return NativeFunction.Natives.GET_ENTITY_HEADING<float>(entity);
                }
                catch
                {
                    return 0f;
                }
            }
        }

        /// <summary>
        /// Brings an angle into the range -180 to 180 by adding or removing whole turns. For
        /// example, 540 becomes 180 and -190 becomes 170.
        /// </summary>
        private static float NormalizeHeading(float degrees)
        {
            while (degrees > 180f) degrees -= 360f;
            while (degrees < -180f) degrees += 360f;
            return degrees;
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// The placement editor is closed first, passing false, while the rest of the state is
        /// still intact. The signal, siren, chime and cruise-control helpers are called so they can
        /// undo their effects, not just have their fields zeroed.
        /// </summary>
        private void ResetRuntimeState()
        {
            if (_displayPlacementTarget != DisplayPlacementTarget.None)
            {
                FinishDisplayPlacementEditor(false);
            }

            MaintainSignalState(null);
            ReleaseAutomaticSirenCutout();
            ResetSeatbeltChimeRuntime(true);

            _exitWasDown = false;
            _exitHoldActive = false;
            _lastExitTapAt = 0;
            _engineHoldVehicle = null;
            _doorCloseVehicle = null;
            _lastVehicle = null;
            _seatbeltFastened = false;
            _seatbeltKeyWasDown = false;
            _nextSeatbeltToggleAllowedAt = 0;
            ResetSeatbeltChimeRuntime(true);
            _brakingForward = false;
            _brakingReverse = false;
            _leftSignalWasDown = false;
            _rightSignalWasDown = false;
            _hazardsWasDown = false;
            _friendlyHonkWasDown = false;
            _nextFriendlyHonkAllowedAt = 0;
            _engineOffKeyWasDown = false;
            _manualEngineOffVehicle = null;
            _cruiseControlKeyWasDown = false;
            DisableCruiseControl(false);
            _signalTurnSeen = false;
            // Clearing _windowVehicle here means the next EnsureWindowVehicle call treats any
            // vehicle as new and clears the states again.
            _windowVehicle = null;
            _brakeHeatVehicle = null;
            _brakeHeat = 0;
            _lastBrakeHeatUpdate = 0;
            ResetDamageState();
            _dscVehicle = null;
            _lastDscSpeed = 0f;
            _lastDscSampleAt = 0;
            ClearWindowState();
            HideVehicleHudCanvas();
        }

        /// <summary>
        /// Pairs a keyboard scan code with its extended-key flag so the two can be stored and
        /// compared as one value.
        /// </summary>
        private struct ScanKey
        {
            public uint ScanCode;
            public bool Extended;

            public ScanKey(uint scanCode, bool extended)
            {
                ScanCode = scanCode;
                Extended = extended;
            }
        }
    }
}
