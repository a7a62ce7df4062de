/*
 * During an LSPDFR traffic stop, lets the player move the stopped suspect vehicle in one of two
 * ways: to a marker they place with the numpad, or by having it drive ahead of the patrol car
 * while the player drives. A public entry call (StartLocationSelection or StartMimicMode) captures
 * the player vehicle, suspect vehicle and driver into fields, sets the mode, turns off yielding on
 * the patrol car and blips the driver. Tick must then be called each frame to run the active mode.
 * Confirming a location hands the driving to a background GameFiber that retasks the driver until
 * arrival, timeout or cancel. Exits go through CleanupActiveState, which removes the marker and
 * blip, restores the yield flag, clears the captured entities and bumps a generation counter so a
 * stale fiber cannot reset a newer stop.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using LSPD_First_Response.Mod.API;
using Microsoft.CSharp.RuntimeBinder;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// Holds the state machine for one stop at a time; the mode field decides which public calls
    /// are accepted and what Tick does, and a new stop can only start once the mode is back to
    /// Idle.
    /// </summary>
    public sealed class TrafficStopRepositionController
    {
        /// <summary>
        /// Current phase; Idle means no entities are held and Tick returns at once.
        /// </summary>
        private RepositionMode _mode = RepositionMode.Idle;

        /// <summary>
        /// Filled by TryCapturePulloverVehicleAhead through out parameters that alias these fields,
        /// so they are written even when capture fails part way; CleanupActiveState then nulls them
        /// again.
        /// </summary>
        private Vehicle _playerVehicle;
        private Vehicle _suspectVehicle;
        private Ped _suspectDriver;
        /// <summary>
        /// Blip on the suspect driver, replaced each time AttachSuspectBlip runs so at most one is
        /// held.
        /// </summary>
        private Blip _suspectBlip;

        /// <summary>
        /// Handle returned by CREATE_CHECKPOINT; 0 means no marker exists, which DeleteCheckpoint
        /// relies on.
        /// </summary>
        private int _checkpoint;
        /// <summary>
        /// Marker offset in the player ped's local axes (X right, Y forward, Z up), changed one
        /// unit per numpad step; the starting values 0, 8, -1 match the Numpad 5 reset and the
        /// values set when selection starts, so with the fixed 0.5 side shift the marker first
        /// appears at (0.5, 8, -1).
        /// </summary>
        private float _offsetX;
        private float _offsetY = 8f;
        private float _offsetZ = -1f;
        private Vector3 _selectedPosition = Vector3.Zero;

        /// <summary>
        /// Timestamps in Game.GameTime milliseconds that throttle input, retasking, subtitles and
        /// marker refresh; setting one to 0 makes the next unsigned subtraction large, so the
        /// matching action fires on the first tick.
        /// </summary>
        private uint _lastNumpadMoveTime;
        private uint _lastTaskTime;
        private uint _lastHelpTime;
        private uint _lastCheckpointRefreshTime;

        /// <summary>
        /// Yield flag of the patrol car as read before it was turned off, and whether that read
        /// succeeded; RestoreYieldFlag only writes the value back when the snapshot flag is true.
        /// </summary>
        private bool _playerVehicleHadYieldFlag;
        private bool _hasYieldFlagSnapshot;

        /// <summary>
        /// Tells the move fiber to leave its loop; it is checked together with _stopGeneration
        /// because CleanupActiveState resets this flag to false.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Incremented by every CleanupActiveState; the move fiber copies it at start and stops
        /// acting once the two differ.
        /// </summary>
        private int _stopGeneration;

        /// <summary>
        /// Previous frame's key states for edge detection, so a held Enter or Backspace/Escape acts
        /// only once.
        /// </summary>
        private bool _enterWasDown;
        private bool _cancelWasDown;

        /// <summary>
        /// True in any mode other than Idle, including while the move fiber is driving.
        /// </summary>
        public bool IsRunning
        {
            get { return _mode != RepositionMode.Idle; }
        }

        public bool IsChoosingLocation
        {
            get { return _mode == RepositionMode.ChoosingLocation; }
        }

        public bool IsMimicking
        {
            get { return _mode == RepositionMode.Mimic; }
        }

        /// <summary>
        /// Display text for the current mode; SendingToSelectedLocation reads as Moving Suspect.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (_mode == RepositionMode.ChoosingLocation)
                    return "Choosing Location";

                if (_mode == RepositionMode.SendingToSelectedLocation)
                    return "Moving Suspect";

                if (_mode == RepositionMode.Mimic)
                    return "Mimic Active";

                return "Idle";
            }
        }

        /// <summary>
        /// Starts marker placement and is refused while mimic or a move is in progress.
        /// </summary>
        public void StartLocationSelection()
        {
            // If we're already choosing a location, interpret this button press as "CONFIRM NEW LOCATION"
            if (_mode == RepositionMode.ChoosingLocation)
            {
                SendSuspectToSelectedPosition();
                return;
            }

            if (IsRunning)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Finish the current stop movement first.");
                return;
            }

            // On failure the helper has already shown the reason, and cleanup clears whatever
            // entities were written into the fields.
            if (!TryCapturePulloverVehicleAhead(out _playerVehicle, out _suspectVehicle, out _suspectDriver))
            {
                CleanupActiveState(true);
                return;
            }

            _mode = RepositionMode.ChoosingLocation;
            _cancelRequested = false;

            // Marking both keys as already down means a key still held when selection opens must
            // be released and pressed again before it confirms or cancels.
            _enterWasDown = true;
            _cancelWasDown = true;

            _offsetX = 0f;
            _offsetY = 8f;
            _offsetZ = -1f;

            _lastNumpadMoveTime = 0;
            _lastHelpTime = 0;
            _lastCheckpointRefreshTime = 0;

            // The snapshot must be taken before the flag is changed, otherwise cleanup would
            // restore the altered value.
            SnapshotYieldFlag();
            SetPlayerVehicleYield(false);

            AttachSuspectBlip();

            // Position and marker are built now so the marker shows before the first Tick, and the
            // refresh time is stamped so Tick does not rebuild it at once.
            UpdateSelectedPosition();
            CreateOrMoveCheckpoint();
            _lastCheckpointRefreshTime = Game.GameTime;

            Game.DisplayNotification("~b~Patrol Suite~s~: Move the marker with numpad controls, then choose Confirm New Location.");
        }

        /// <summary>
        /// A second selection while mimicking ends it in place by setting the driver to wait; in
        /// any other active mode StartMimicMode refuses with a notice.
        /// </summary>
        public void ToggleMimicMode()
        {
            if (_mode == RepositionMode.Mimic)
            {
                _cancelRequested = true;
                StopSuspectVehicle();
                CleanupActiveState(false);
                Game.DisplayNotification("~b~Patrol Suite~s~: Traffic stop mimic stopped.");
                return;
            }

            StartMimicMode();
        }

        /// <summary>
        /// Same capture and setup as location selection but without a marker; the driver is then
        /// retasked by TickMimicMode on each Tick.
        /// </summary>
        public void StartMimicMode()
        {
            if (IsRunning)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Finish the current stop movement first.");
                return;
            }

            if (!TryCapturePulloverVehicleAhead(out _playerVehicle, out _suspectVehicle, out _suspectDriver))
            {
                CleanupActiveState(true);
                return;
            }

            _mode = RepositionMode.Mimic;
            _cancelRequested = false;

            _lastTaskTime = 0;
            _lastHelpTime = 0;

            SnapshotYieldFlag();
            SetPlayerVehicleYield(false);

            AttachSuspectBlip();
            PlayPlayerWave();

            Game.DisplayNotification("~b~Patrol Suite~s~: Traffic stop mimic started. Select Mimic again to stop.");
        }

        /// <summary>
        /// Confirms a pending location, reports a move already in progress, or ends mimic mode by
        /// stopping the suspect where it is.
        /// </summary>
        public void FinalizeMovement()
        {
            if (_mode == RepositionMode.Idle)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: No traffic stop movement is active.");
                return;
            }

            if (_mode == RepositionMode.ChoosingLocation)
            {
                SendSuspectToSelectedPosition();
                return;
            }

            if (_mode == RepositionMode.SendingToSelectedLocation)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Suspect vehicle is already moving to the selected location.");
                return;
            }

            // Reached only in Mimic mode, since the other three modes returned above.
            _cancelRequested = true;
            StopSuspectVehicle();
            CleanupActiveState(false);

            Game.DisplayNotification("~b~Patrol Suite~s~: Traffic stop movement finalized.");
        }

        /// <summary>
        /// Works in every non-idle mode; while the move fiber runs, both the cancel flag and the
        /// generation bump from cleanup make it exit without touching later state.
        /// </summary>
        public void CancelMovement()
        {
            if (_mode == RepositionMode.Idle)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: No traffic stop movement is active.");
                return;
            }

            _cancelRequested = true;
            StopSuspectVehicle();
            CleanupActiveState(false);

            Game.DisplayNotification("~b~Patrol Suite~s~: Traffic stop movement cancelled.");
        }

        /// <summary>
        /// Must be called each frame by the owner. It drops the stop as soon as the pullover, the
        /// entities or the player's seat are no longer valid; in SendingToSelectedLocation it only
        /// validates, because the fiber does the driving.
        /// </summary>
        public void Tick()
        {
            if (_mode == RepositionMode.Idle)
                return;

            if (!StillValidPulloverState())
            {
                CleanupActiveState(false);
                return;
            }

            if (_mode == RepositionMode.ChoosingLocation)
            {
                TickLocationSelection();
                return;
            }

            if (_mode == RepositionMode.Mimic)
            {
                TickMimicMode();
            }
        }

        /// <summary>
        /// Ends any active mode without a notice and without retasking the suspect driver; the
        /// checkpoint, blip and yield flag are still cleaned up.
        /// </summary>
        public void Shutdown()
        {
            _cancelRequested = true;
            CleanupActiveState(false);
        }

        /// <summary>
        /// Runs once per Tick while choosing: it shows help, moves the marker, keeps the marker
        /// following the player and watches for confirm or cancel.
        /// </summary>
        private void TickLocationSelection()
        {
            bool enterDown = Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Return);

            bool cancelDown = Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Back) ||
                              Game.IsKeyDownRightNow(System.Windows.Forms.Keys.Escape);

            // The subtitle lasts 850 ms and is reissued every 750 ms, so it stays on screen
            // without gaps.
            if (Game.GameTime - _lastHelpTime > 750)
            {
                _lastHelpTime = Game.GameTime;
                Game.DisplaySubtitle("Set desired stop location. Numpad 8/2/4/6 move, 9/3 height, 5 reset. Enter confirms.", 850);
            }

            bool changed = false;

            // Allows one step per 90 ms while keys are held; for example, holding Numpad 8 for
            // about one second at a steady frame rate moves the marker about 10 units forward, and
            // fewer at low frame rates.
            if (Game.GameTime - _lastNumpadMoveTime > 90)
            {
                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad8))
                {
                    _offsetY += 1f;
                    changed = true;
                }

                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad2))
                {
                    _offsetY -= 1f;
                    changed = true;
                }

                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad6))
                {
                    _offsetX += 1f;
                    changed = true;
                }

                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad4))
                {
                    _offsetX -= 1f;
                    changed = true;
                }

                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad9))
                {
                    _offsetZ += 1f;
                    changed = true;
                }

                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad3))
                {
                    _offsetZ -= 1f;
                    changed = true;
                }

                // Checked after the movement keys, so pressing 5 together with any of them still
                // ends at the reset values.
                if (Game.IsKeyDownRightNow(System.Windows.Forms.Keys.NumPad5))
                {
                    _offsetX = 0f;
                    _offsetY = 8f;
                    _offsetZ = -1f;
                    changed = true;
                }

                if (changed)
                {
                    _lastNumpadMoveTime = Game.GameTime;
                    UpdateSelectedPosition();
                    CreateOrMoveCheckpoint();
                    _lastCheckpointRefreshTime = Game.GameTime;
                }
            }

            // ✅ Refresh the marker periodically so it stays visible/attached-looking
            if (!changed && Game.GameTime - _lastCheckpointRefreshTime > 120)
            {
                // The offset is relative to the player ped, so moving the player moves the target,
                // while the checkpoint is drawn at fixed coordinates and must therefore be deleted
                // and recreated.
                UpdateSelectedPosition();
                CreateOrMoveCheckpoint();
                _lastCheckpointRefreshTime = Game.GameTime;
            }

            // Confirm is checked before cancel, so pressing Enter and Escape on the same frame
            // confirms.
            if (enterDown && !_enterWasDown)
            {
                _enterWasDown = enterDown;
                SendSuspectToSelectedPosition();
                return;
            }

            if (cancelDown && !_cancelWasDown)
            {
                _cancelWasDown = cancelDown;
                // CancelMovement cleans up and returns to Idle, so the key-state fields are not
                // written after it.
                CancelMovement();
                return;
            }

            _enterWasDown = enterDown;
            _cancelWasDown = cancelDown;
        }

        /// <summary>
        /// Keeps the suspect vehicle driving ahead of the patrol car.
        /// </summary>
        private void TickMimicMode()
        {
            if (Game.GameTime - _lastHelpTime > 1300)
            {
                _lastHelpTime = Game.GameTime;
                Game.DisplaySubtitle("Traffic stop mimic active. Select Mimic again to stop.", 1300);
            }

            // Retasks at most every 60 ms; the subtitle above still updates on throttled ticks.
            if (Game.GameTime - _lastTaskTime < 60)
                return;

            _lastTaskTime = Game.GameTime;

            // Follow distance scales with the suspect vehicle's length and is clamped to 20–34: a
            // 5-unit car gives 19.75, raised to 20; a 7-unit car gives 27.65; a 10-unit car gives
            // 39.5, cut to 34.
            float followDistance = _suspectVehicle.Length * 3.95f;

            if (followDistance < 20f)
                followDistance = 20f;

            if (followDistance > 34f)
                followDistance = 34f;

            Vector3 followPosition = _playerVehicle.GetOffsetPosition(Vector3.RelativeFront * followDistance);

            // Target speed is the player's speed plus 4, clamped to 10–20: a stopped player gives
            // 10, 12 gives 16 and 25 gives 20, so the suspect keeps moving even when the player is
            // stopped.
            float followSpeed = _playerVehicle.Speed + 4f;

            if (followSpeed < 10f)
                followSpeed = 10f;

            if (followSpeed > 20f)
                followSpeed = 20f;

            // The flag value depends on whether the target lies ahead of or behind the suspect
            // driver.
            VehicleDrivingFlags flags = GetForwardDrivingFlags(followPosition);

            _suspectDriver.Tasks.DriveToPosition(followPosition, followSpeed, flags);

            // Recovery:
            // If distance gets too bad, put the suspect vehicle back in front of the player.
            if (Vector3.Distance(_playerVehicle.Position, _suspectVehicle.Position) > 45f)
            {
                // Places the suspect 10 units ahead with the patrol car's heading, closer than the
                // 20-unit minimum follow distance, and then reattaches the blip.
                _suspectVehicle.Position = _playerVehicle.GetOffsetPosition(Vector3.RelativeFront * 10f);
                _suspectVehicle.Heading = _playerVehicle.Heading;

                AttachSuspectBlip();
            }
        }

        /// <summary>
        /// Hands the chosen spot to a background fiber; it only acts from ChoosingLocation, so
        /// repeated confirms or a confirm during mimic do nothing.
        /// </summary>
        private void SendSuspectToSelectedPosition()
        {
            if (_mode != RepositionMode.ChoosingLocation)
                return;

            if (!StillValidPulloverState())
            {
                CleanupActiveState(false);
                return;
            }

            DeleteCheckpoint();
            PlayPlayerWave();

            // Copied to a local because cleanup resets _selectedPosition to zero while the fiber
            // may still be running.
            Vector3 destination = _selectedPosition;

            // The mode changes before the fiber starts, so Tick stops handling keys and the marker
            // is not recreated.
            _mode = RepositionMode.SendingToSelectedLocation;
            _cancelRequested = false;

            Game.DisplayNotification("~b~Patrol Suite~s~: Suspect moving to selected stop position.");

            // Snapshot of the generation; any cleanup after this point makes the fiber stand down.
            int generation = _stopGeneration;

            GameFiber.StartNew(() =>
            {
                try
                {
                    uint start = Game.GameTime;

                    // This runs on its own fiber, about every 500 ms. It stops on arrival, after
                    // 45 s, on a cancel request, or when the stop is no longer valid. The finally
                    // block resets the controller to Idle unless a later stop has taken over.
                    while (!_cancelRequested && generation == _stopGeneration && StillValidPulloverState())
                    {
                        float distance = Vector3.Distance(_suspectVehicle.Position, destination);

                        // Arrival means within 5 units, or within 8 units once slowed below 2: at
                        // 6.5 units and speed 1.5 the loop ends, while at speed 3 it keeps going.
                        if (distance < 5f || (distance < 8f && _suspectVehicle.Speed < 2f))
                            break;

                        // 45000 ms timeout; reaching it still stops the vehicle and shows the
                        // success notice below.
                        if (Game.GameTime - start > 45000)
                            break;

                        if (Vector3.Distance(_suspectDriver.Position, Game.LocalPlayer.Character.Position) > 25f)
                        {
                            Game.DisplaySubtitle("~r~Stay close to the suspect vehicle.", 700);
                        }

                        // The task is reissued on every pass, so the driver resumes if it dropped
                        // the task.
                        _suspectDriver.Tasks.DriveToPosition(
                            destination,
                            12f,
                            (VehicleDrivingFlags)262182u);

                        GameFiber.Wait(500);
                    }

                    // Stops the vehicle only if nothing else has taken over; the pullover itself
                    // is not required here, only that the three entities still exist.
                    if (!_cancelRequested && generation == _stopGeneration && StillValidSuspectState())
                    {
                        StopSuspectVehicle();
                        Game.DisplayNotification("~b~Patrol Suite~s~: Traffic stop repositioned.");
                    }
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[PatrolSuite] Traffic stop selected-location move failed: " + ex);
                }
                finally
                {
                    // A cleanup that already ran, such as a cancel or Tick finding the stop
                    // invalid, bumped the generation, so skipping here avoids resetting a stop
                    // started since then.
                    if (generation == _stopGeneration)
                        CleanupActiveState(false);
                }
            }, "PatrolSuite_TrafficStopSelectedLocationMove");
        }

        /// <summary>
        /// Finds the player vehicle, suspect vehicle and driver for the current pullover, and shows
        /// the reason whenever it returns false; the out targets are the controller's own fields.
        /// </summary>
        private bool TryCapturePulloverVehicleAhead(out Vehicle playerVehicle, out Vehicle suspectVehicle, out Ped suspectDriver)
        {
            playerVehicle = null;
            suspectVehicle = null;
            suspectDriver = null;

            try
            {
                // Exceptions from the LSPDFR API are treated as no usable stop.
                if (!Functions.IsPlayerPerformingPullover())
                {
                    Game.DisplayNotification("~b~Patrol Suite~s~: Start a traffic stop first.");
                    return false;
                }
            }
            catch
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: LSPDFR traffic stop data is unavailable.");
                return false;
            }

            Ped localPlayer = Game.LocalPlayer.Character;

            if (localPlayer == null || !localPlayer.Exists() || !localPlayer.IsInAnyVehicle(false))
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: You must be in your patrol vehicle.");
                return false;
            }

            playerVehicle = localPlayer.CurrentVehicle;

            if (playerVehicle == null || !playerVehicle.Exists())
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Your patrol vehicle could not be detected.");
                return false;
            }

            Ped lspdPulloverSuspect = null;

            try
            {
                lspdPulloverSuspect = Functions.GetPulloverSuspect(Functions.GetCurrentPullover());
            }
            catch
            {
                lspdPulloverSuspect = null;
            }

            // Primary method:
            // Ask LSPDFR who the actual pullover suspect is.
            // This is much more reliable than nearest-vehicle logic.
            if (lspdPulloverSuspect != null &&
                lspdPulloverSuspect.Exists() &&
                lspdPulloverSuspect.IsInAnyVehicle(false))
            {
                Vehicle possibleSuspectVehicle = lspdPulloverSuspect.CurrentVehicle;

                if (possibleSuspectVehicle != null &&
                    possibleSuspectVehicle.Exists() &&
                    possibleSuspectVehicle != playerVehicle)
                {
                    suspectVehicle = possibleSuspectVehicle;
                    suspectDriver = lspdPulloverSuspect;
                }
            }

            // Fallback method:
            // If LSPDFR does not give us the suspect vehicle through the API,
            // try a stricter nearby-entity check instead of broad nearby vehicle lookup.
            if (suspectVehicle == null || !suspectVehicle.Exists())
            {
                // Searches within 8 units of a point 8 units in front of the patrol car, excluding
                // the player's own vehicle.
                Vector3 searchPosition = playerVehicle.GetOffsetPosition(Vector3.RelativeFront * 8f);

                Entity nearbyEntity = World.GetClosestEntity(
                    searchPosition,
                    8f,
                    GetEntitiesFlags.ConsiderAllVehicles |
                    GetEntitiesFlags.ExcludePlayerVehicle);

                suspectVehicle = nearbyEntity as Vehicle;

                if (suspectVehicle == null ||
                    !suspectVehicle.Exists() ||
                    suspectVehicle == playerVehicle)
                {
                    Game.DisplayNotification("~b~Patrol Suite~s~: Pull up behind the stopped suspect vehicle first.");
                    return false;
                }

                suspectDriver = suspectVehicle.Driver;
            }

            // If the found vehicle is moving, this should not be mimic/reposition mode.
            if (suspectVehicle.Speed > 1f)
            {
                // Applies to both the API result and the fallback, so a suspect still rolling to a
                // stop must come to rest first.
                Game.DisplayNotification("~b~Patrol Suite~s~: Suspect vehicle must be stopped first.");
                return false;
            }

            if (suspectDriver == null || !suspectDriver.Exists())
            {
                // The API path already set the driver from the suspect ped, while the fallback
                // only took the vehicle's driver, which may be missing.
                suspectDriver = suspectVehicle.Driver;
            }

            if (suspectDriver == null || !suspectDriver.Exists())
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: Suspect driver could not be detected.");
                return false;
            }

            // Extra safety:
            // If LSPDFR says one suspect, but the detected driver does not match it,
            // do not control this vehicle.
            if (lspdPulloverSuspect != null &&
                lspdPulloverSuspect.Exists() &&
                suspectDriver != lspdPulloverSuspect)
            {
                // Reached only on the fallback path, when LSPDFR named a suspect who is not the
                // driver of the vehicle found nearby.
                Game.DisplayNotification("~b~Patrol Suite~s~: Detected vehicle does not match the active traffic stop.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used by Tick, by the confirm step and by the move fiber; besides the LSPDFR pullover and
        /// the three entities, the player must still sit in the captured patrol car, so leaving it
        /// ends the stop.
        /// </summary>
        private bool StillValidPulloverState()
        {
            try
            {
                if (!Functions.IsPlayerPerformingPullover())
                    return false;
            }
            catch
            {
                return false;
            }

            if (!StillValidSuspectState())
                return false;

            Ped localPlayer = Game.LocalPlayer.Character;

            if (localPlayer == null || !localPlayer.Exists() || !localPlayer.IsInVehicle(_playerVehicle, false))
                return false;

            return true;
        }

        /// <summary>
        /// Entity-only check, without the LSPDFR call or the player's seat; used after the move
        /// loop.
        /// </summary>
        private bool StillValidSuspectState()
        {
            if (_playerVehicle == null || !_playerVehicle.Exists())
                return false;

            if (_suspectVehicle == null || !_suspectVehicle.Exists())
                return false;

            if (_suspectDriver == null || !_suspectDriver.Exists())
                return false;

            return true;
        }

        /// <summary>
        /// Places the target relative to the player ped, which follows the car while the player is
        /// inside it; only without the ped does it use the patrol car, and if neither exists the
        /// previous position is kept.
        /// </summary>
        private void UpdateSelectedPosition()
        {
            Ped localPlayer = Game.LocalPlayer.Character;

            // ✅ Follow the player
            if (localPlayer != null && localPlayer.Exists())
            {
                // The constant 0.5 side shift is added on top of the numpad offset in both
                // branches.
                float sideOffset = _offsetX + 0.5f;

                _selectedPosition = localPlayer.GetOffsetPosition(new Vector3(sideOffset, _offsetY, _offsetZ));
                return;
            }

            // fallback old behavior
            if (_playerVehicle != null && _playerVehicle.Exists())
            {
                _selectedPosition = _playerVehicle.GetOffsetPosition(
                    new Vector3(_offsetX + 0.5f, _offsetY, _offsetZ));
            }
        }

        /// <summary>
        /// Returns one flag value when the target is closer to a point 3 units ahead of the driver
        /// than to a point 1 unit behind, and the other value otherwise or on any exception.
        /// </summary>
        private VehicleDrivingFlags GetForwardDrivingFlags(Vector3 target)
        {
            try
            {
                Vector3 aheadOfDriver = _suspectDriver.GetOffsetPosition(Vector3.RelativeFront * 3f);
                Vector3 behindDriver = _suspectDriver.GetOffsetPosition(Vector3.RelativeBack * 1f);

                float aheadDistance = Vector3.Distance(aheadOfDriver, target);
                float behindDistance = Vector3.Distance(behindDriver, target);

                if (aheadDistance < behindDistance)
                    return (VehicleDrivingFlags)16777216u;
            }
            catch
            {
            }

            return (VehicleDrivingFlags)1024u;
        }

        /// <summary>
        /// Any previous checkpoint is deleted and a new one is made at the current
        /// _selectedPosition, with the same point given as both its position and its pointing
        /// target.
        /// </summary>
        private void CreateOrMoveCheckpoint()
        {
            DeleteCheckpoint();

            _checkpoint = NativeFunction.Natives.CREATE_CHECKPOINT<int>(
                46,
                _selectedPosition.X,
                _selectedPosition.Y,
                _selectedPosition.Z,
                _selectedPosition.X,
                _selectedPosition.Y,
                _selectedPosition.Z,
                3.0f,
                255,
                0,
                0,
                210,
                0);

            try
            {
                NativeFunction.Natives.SET_CHECKPOINT_CYLINDER_HEIGHT(
                    _checkpoint,
                    2.0f,
                    2.0f,
                    2.0f);
            }
            catch
            {
                // Optional native. If it fails, checkpoint still basically exists.
            }
        }

        /// <summary>
        /// Can be called with no checkpoint present; the handle is reset to 0 even when deletion
        /// throws.
        /// </summary>
        private void DeleteCheckpoint()
        {
            if (_checkpoint != 0)
            {
                try
                {
                    NativeFunction.Natives.DELETE_CHECKPOINT(_checkpoint);
                }
                catch
                {
                }

                _checkpoint = 0;
            }
        }

        /// <summary>
        /// Removes any previous blip before attaching a new flashing aqua one, so repeated calls
        /// from mimic recovery leave a single blip; exceptions are swallowed.
        /// </summary>
        private void AttachSuspectBlip()
        {
            try
            {
                if (_suspectBlip != null && _suspectBlip.Exists())
                    _suspectBlip.Delete();

                if (_suspectDriver != null && _suspectDriver.Exists())
                {
                    _suspectBlip = _suspectDriver.AttachBlip();
                    _suspectBlip.Color = Color.Aqua;
                    _suspectBlip.Flash(500, -1);
                }
            }
            catch
            {
            }
        }

        private void DeleteBlip()
        {
            try
            {
                if (_suspectBlip != null && _suspectBlip.Exists())
                    _suspectBlip.Delete();
            }
            catch
            {
            }

            _suspectBlip = null;
        }

        /// <summary>
        /// Gives the driver a wait maneuver so the vehicle halts where it is; errors are ignored.
        /// </summary>
        private void StopSuspectVehicle()
        {
            try
            {
                if (_suspectDriver != null && _suspectDriver.Exists())
                    _suspectDriver.Tasks.PerformDrivingManeuver(VehicleManeuver.Wait);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plays a wave on the player ped when mimic starts or the suspect is sent off; failures
        /// are ignored.
        /// </summary>
        private void PlayPlayerWave()
        {
            try
            {
                Game.LocalPlayer.Character.Tasks.PlayAnimation(
                    "friends@frj@ig_1",
                    "wave_c",
                    1f,
                    (AnimationFlags)48u);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records the flag only when it can be read; a failed read leaves the snapshot marked
        /// absent, so nothing is restored.
        /// </summary>
        private void SnapshotYieldFlag()
        {
            if (_playerVehicle == null || !_playerVehicle.Exists())
                return;

            try
            {
                _playerVehicleHadYieldFlag = _playerVehicle.ShouldVehiclesYieldToThisVehicle;
                _hasYieldFlagSnapshot = true;
            }
            catch
            {
                _hasYieldFlagSnapshot = false;
            }
        }

        private void SetPlayerVehicleYield(bool enabled)
        {
            if (_playerVehicle == null || !_playerVehicle.Exists())
                return;

            try
            {
                _playerVehicle.ShouldVehiclesYieldToThisVehicle = enabled;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Needs _playerVehicle, so cleanup calls it before clearing the entity fields.
        /// </summary>
        private void RestoreYieldFlag()
        {
            if (!_hasYieldFlagSnapshot)
                return;

            if (_playerVehicle == null || !_playerVehicle.Exists())
                return;

            try
            {
                _playerVehicle.ShouldVehiclesYieldToThisVehicle = _playerVehicleHadYieldFlag;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Common exit for every mode. Order matters: the marker, blip and yield flag are handled
        /// while the entity fields are still set, and only then are the fields cleared and the
        /// generation bumped.
        /// </summary>
        private void CleanupActiveState(bool silent)
        {
            DeleteCheckpoint();
            DeleteBlip();
            RestoreYieldFlag();

            _mode = RepositionMode.Idle;
            _cancelRequested = false;
            // This increment is what makes a running move fiber stop acting.
            _stopGeneration++;

            _enterWasDown = false;
            _cancelWasDown = false;

            _playerVehicle = null;
            _suspectVehicle = null;
            _suspectDriver = null;

            _selectedPosition = Vector3.Zero;
            // Cleared so a later cleanup cannot restore a stale value.
            _hasYieldFlagSnapshot = false;
        }

        /// <summary>
        /// Phases of the controller; SendingToSelectedLocation is the only one whose work runs on a
        /// separate fiber.
        /// </summary>
        private enum RepositionMode
        {
            Idle = 0,
            ChoosingLocation = 1,
            SendingToSelectedLocation = 2,
            Mimic = 3
        }
    }
}
