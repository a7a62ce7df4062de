/*
 * Draws the in-vehicle status strip and fuel gauge each frame, and runs an editor that moves and
 * resizes those displays. Drawing first tries the HUD canvas through DrawVehicleHudCanvas; when
 * that returns false, the strip and gauge are drawn directly from config positions and scales. The
 * editor works on whichever display _displayPlacementTarget names. It reads the mouse, a
 * controller stick, arrow keys and the mouse wheel, and writes the results straight into the live
 * config. On ENTER, BACKSPACE or ESC it saves the config. Frame-to-frame edge detection relies on
 * the was-down fields, which HandleDisplayPlacementEditor updates at the end of each frame.
 */
using System;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Utilities;
using PatrolSuite.Core;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        /// <summary>
        /// Called per frame with the current vehicle; hides the canvas when the vehicle no longer
        /// exists so stale readings are not left on screen.
        /// </summary>
        private void DrawVehicleStatusIndicators(Vehicle vehicle)
        {
            bool showStatus = true;
            bool showFuel = _context.Config.VehicleControl.EnableFuelSystem;

            if (!showStatus && !showFuel)
            {
                HideVehicleHudCanvas();
                return;
            }

            if (!SafeEntity.Exists(vehicle))
            {
                HideVehicleHudCanvas();
                return;
            }

            // Any exception while reading vehicle state or drawing hides the canvas, so a frame
            // shows either a full HUD or none.
            try
            {
                float engineHealth = GetEngineStatusPercent(vehicle);
                float cruiseHealth = GetCruiseStatusPercent(vehicle);
                float seatbeltHealth = GetSeatbeltStatusPercent();
                float dscHealth = GetDscStatusPercent(vehicle);
                float fuelPercent = GetFuelPercent(vehicle);
                string prndlMode = GetPrndlMode(vehicle);
                bool seatbeltPulse = IsSeatbeltChimePulseActive();

                // A true result means the canvas rendered everything, so the direct-draw fallback
                // below is skipped to avoid drawing twice.
                if (DrawVehicleHudCanvas(showStatus, showFuel, prndlMode, cruiseHealth, dscHealth, engineHealth, seatbeltHealth, fuelPercent, seatbeltPulse, false, null))
                {
                    return;
                }

                if (showStatus)
                {
                    DrawVehicleStatusStrip(prndlMode, cruiseHealth, dscHealth, engineHealth, seatbeltHealth, seatbeltPulse);
                }

                if (showFuel)
                {
                    DrawFuelDisplay(fuelPercent);
                }
            }
            catch
            {
                HideVehicleHudCanvas();
            }
        }

        /// <summary>
        /// Packs every value the canvas needs into one state object and returns whatever the canvas
        /// Update reports; an exception returns false so callers fall back to direct drawing.
        /// </summary>
        private bool DrawVehicleHudCanvas(bool showStatus, bool showFuel, string prndlMode, float cruiseHealth, float dscHealth, float engineHealth, float seatbeltHealth, float fuelPercent, bool seatbeltPulse, bool placementMode, string placementLabel)
        {
            try
            {
                VehicleHudCanvasState state = new VehicleHudCanvasState();
                state.Visible = showStatus || showFuel;
                state.PlacementMode = placementMode;
                state.PlacementLabel = placementLabel;

                state.StatusVisible = showStatus;
                // Status position and scale come straight from config, while fuel values below go
                // through the orientation-specific getters so the vertical and horizontal gauges
                // keep separate placements.
                state.StatusX = _context.Config.VehicleControl.VehicleStatusDisplayX;
                state.StatusY = _context.Config.VehicleControl.VehicleStatusDisplayY;
                state.StatusScale = _context.Config.VehicleControl.VehicleStatusDisplayScale;
                state.PrndlMode = prndlMode;
                state.CruisePercent = cruiseHealth;
                state.DscPercent = dscHealth;
                state.EnginePercent = engineHealth;
                state.SeatbeltPercent = seatbeltHealth;
                state.SeatbeltPulse = seatbeltPulse;

                state.FuelVisible = showFuel;
                state.FuelX = GetFuelDisplayXForCurrentOrientation();
                state.FuelY = GetFuelDisplayYForCurrentOrientation();
                state.FuelScale = GetFuelDisplayScaleForCurrentOrientation();
                state.FuelPercent = fuelPercent;
                state.FuelOrientation = _context.Config.VehicleControl.FuelDisplayOrientation;

                // The cursor is shown only in placement mode and only after
                // SeedDisplayPlacementCursor has given it a position.
                state.PlacementCursorVisible = placementMode && _virtualCursorReady;
                state.PlacementCursorX = _virtualCursorX;
                state.PlacementCursorY = _virtualCursorY;

                return _vehicleHudCanvas.Update(state);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Failures are swallowed because hiding is called from catch blocks and must not throw
        /// again.
        /// </summary>
        private void HideVehicleHudCanvas()
        {
            try
            {
                _vehicleHudCanvas.Hide();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scale is clamped to 70–150 percent, then turned into a factor, so a config value of 200
        /// draws at 1.5x and 50 at 0.7x.
        /// </summary>
        private void DrawVehicleStatusStrip(string prndlMode, float cruiseHealth, float dscHealth, float engineHealth, float seatbeltHealth, bool seatbeltPulse)
        {
            float scale = Clamp(_context.Config.VehicleControl.VehicleStatusDisplayScale, 70f, 150f) / 100f;

            float statusHeight = 0.020f * scale;
            float gap = 0.0018f * scale;
            float crsWidth = 0.028f * scale;
            float dscWidth = 0.027f * scale;
            float prndlWidth = 0.058f * scale;
            float engWidth = 0.028f * scale;
            float sbltWidth = 0.030f * scale;

            // Five tiles and four gaps; at factor 1.0 this is 0.171 + 0.0072 = 0.1782 screen
            // widths.
            float totalWidth = crsWidth + dscWidth + prndlWidth + engWidth + sbltWidth + gap * 4f;
            // The configured X is the strip's centre in virtual pixels, so half the width is
            // subtracted; Y is used as given, not centred.
            float left = (_context.Config.VehicleControl.VehicleStatusDisplayX / (float)VirtualScreenWidth) - (totalWidth / 2f);
            float y = _context.Config.VehicleControl.VehicleStatusDisplayY / (float)VirtualScreenHeight;

            float x = left;
            // Each tile call returns the left edge for the next tile, so the order here is the
            // left-to-right order on screen.
            x = DrawStatusTile(x, y, crsWidth, statusHeight, "CRS", cruiseHealth, gap, scale);
            x = DrawStatusTile(x, y, dscWidth, statusHeight, "DSC", dscHealth, gap, scale);
            x = DrawPrndlTile(x, y, prndlWidth, statusHeight, prndlMode, gap, scale);
            x = DrawStatusTile(x, y, engWidth, statusHeight, "ENG", engineHealth, gap, scale);
            // The last tile gets a zero gap because nothing follows it, and it alone receives the
            // pulse flag.
            DrawStatusTile(x, y, sbltWidth, statusHeight, "SBLT", seatbeltHealth, 0f, scale, seatbeltPulse);
        }

        private void DrawFuelDisplay(float fuelPercent)
        {
            float scale = Clamp(GetFuelDisplayScaleForCurrentOrientation(), 70f, 150f) / 100f;

            // Vertical gauges are centred on both axes: at factor 1.0 the left edge is X/width −
            // 0.014 and the top is Y/height − 0.053. Horizontal gauges are centred only
            // horizontally, and Y is used as given.
            if (IsVerticalFuelDisplay())
            {
                float fuelWidth = 0.028f * scale;
                float fuelHeight = 0.106f * scale;
                float left = (GetFuelDisplayXForCurrentOrientation() / (float)VirtualScreenWidth) - (fuelWidth / 2f);
                float top = (GetFuelDisplayYForCurrentOrientation() / (float)VirtualScreenHeight) - (fuelHeight / 2f);
                DrawFuelBarVertical(left, top, fuelWidth, fuelHeight, fuelPercent, scale);
            }
            else
            {
                float fuelWidth = 0.165f * scale;
                float fuelHeight = 0.012f * scale;
                float left = (GetFuelDisplayXForCurrentOrientation() / (float)VirtualScreenWidth) - (fuelWidth / 2f);
                float y = GetFuelDisplayYForCurrentOrientation() / (float)VirtualScreenHeight;
                DrawFuelBarHorizontal(left, y, fuelWidth, fuelHeight, fuelPercent, scale);
            }
        }

        /// <summary>
        /// Setting all previous-down flags means a key or button already held when the editor
        /// opens is not read as a new press. Setting the help time to 0 makes the hint appear on
        /// the first frame.
        /// </summary>
        private void StartDisplayPlacementEditor()
        {
            _displayPlacementDragging = false;
            _leftMouseWasDown = true;
            _enterWasDown = true;
            _placementBackWasDown = true;
            _escapeWasDown = true;
            _lastPlacementHelpTime = 0;
            SeedDisplayPlacementCursor();
        }

        /// <summary>
        /// Runs once per frame while a placement target is active. Order matters: controls are
        /// locked and the preview drawn before input is read, and the was-down flags are stored
        /// last so the next frame can detect new presses.
        /// </summary>
        private void HandleDisplayPlacementEditor()
        {
            ApplyDisplayPlacementControlLock();
            DrawDisplayPlacementPreview();

            // The hint is shown for 1500 ms and re-issued once that much time has passed, keeping
            // it on screen for as long as the editor is open.
            if (Game.GameTime - _lastPlacementHelpTime > 1500)
            {
                _lastPlacementHelpTime = Game.GameTime;
                Game.DisplayHelp(CurrentPlacementName() + "~n~Place your mouse over the display and drag~n~Mouse wheel: resize | Arrow keys/numpad: nudge~n~ENTER / BACKSPACE / ESC: save", 1500);
            }

            int cursorX;
            int cursorY;
            UpdateDisplayPlacementCursor(out cursorX, out cursorY);

            int displayLeft;
            int displayTop;
            int displayWidth;
            int displayHeight;
            // These pixel bounds must match the drawn size for the hit test to line up with what
            // the user sees.
            GetCurrentDisplayBoundsPixels(out displayLeft, out displayTop, out displayWidth, out displayHeight);

            bool leftMouseDown = IsLeftMouseDown();
            bool cursorOverDisplay = IsPointInside(cursorX, cursorY, displayLeft, displayTop, displayWidth, displayHeight);

            // A drag starts only on the frame the button goes down, and only with the cursor over
            // the display; a press elsewhere cancels any drag.
            if (leftMouseDown && !_leftMouseWasDown)
            {
                if (cursorOverDisplay)
                {
                    _displayPlacementDragging = true;
                    // The offset keeps the grab point under the cursor: centre 960 with a press at
                    // 1000 gives offset 40, so moving the cursor to 1100 puts the centre at 1060
                    // instead of jumping it to the cursor.
                    _dragOffsetX = cursorX - GetCurrentDisplayX();
                    _dragOffsetY = cursorY - GetCurrentDisplayY();
                }
                else
                {
                    _displayPlacementDragging = false;
                }
            }

            if (!leftMouseDown)
            {
                _displayPlacementDragging = false;
            }

            if (_displayPlacementDragging)
            {
                int centeredX = cursorX - _dragOffsetX;
                int centeredY = cursorY - _dragOffsetY;
                // The centre is clamped into the virtual screen, so a display can never be dragged
                // fully off-screen.
                SetCurrentDisplayPosition(Clamp(centeredX, 0, VirtualScreenWidth - 1), Clamp(centeredY, 0, VirtualScreenHeight - 1));
            }

            ApplyDisplayKeyboardNudge();
            ApplyDisplayWheelResize();
            ApplyNativeCursorFrame();

            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool backDown = Game.IsKeyDownRightNow(Keys.Back);
            bool escapeDown = Game.IsKeyDownRightNow(Keys.Escape);

            // Any one of the three keys, newly pressed, ends the editor and saves; no key here
            // discards the changes.
            if ((enterDown && !_enterWasDown) || (backDown && !_placementBackWasDown) || (escapeDown && !_escapeWasDown))
            {
                FinishDisplayPlacementEditor(true);
            }

            // These updates still run after the editor finishes, so the flags reflect this frame's
            // keys.
            _enterWasDown = enterDown;
            _placementBackWasDown = backDown;
            _escapeWasDown = escapeDown;
            _leftMouseWasDown = leftMouseDown;
        }

        /// <summary>
        /// Uses fixed sample readings so the display is visible and sized realistically while being
        /// placed; only the seatbelt tile reflects the real fastened state. Nothing is drawn when
        /// no target is set.
        /// </summary>
        private void DrawDisplayPlacementPreview()
        {
            if (_displayPlacementTarget == DisplayPlacementTarget.VehicleStatus)
            {
                if (DrawVehicleHudCanvas(true, false, "N", 0f, 100f, 82f, _seatbeltFastened ? 100f : 0f, 72f, false, true, "MOVE VEHICLE STATUS UI"))
                {
                    return;
                }
                DrawVehicleStatusStrip("N", 0f, 100f, 82f, _seatbeltFastened ? 100f : 0f, false);
            }
            else if (_displayPlacementTarget == DisplayPlacementTarget.Fuel)
            {
                if (DrawVehicleHudCanvas(false, true, "N", 0f, 100f, 82f, _seatbeltFastened ? 100f : 0f, 72f, false, true, "MOVE FUEL UI"))
                {
                    return;
                }
                DrawFuelDisplay(72f);
            }
        }

        /// <summary>
        /// Does nothing if no target is active. The name is read before the target is cleared
        /// because CurrentPlacementName depends on it.
        /// </summary>
        private void FinishDisplayPlacementEditor(bool save)
        {
            if (_displayPlacementTarget == DisplayPlacementTarget.None)
            {
                return;
            }

            string name = CurrentPlacementName();
            _displayPlacementTarget = DisplayPlacementTarget.None;
            _displayPlacementDragging = false;

            // Position and scale were already written into the in-memory config while editing;
            // this only persists them. Without a config manager the changes last only until the
            // config is reloaded.
            if (save && _context != null && _context.ConfigManager != null)
            {
                _context.ConfigManager.Save(_context.Config);
                Logger.Info(name + " position saved.");
            }
        }

        private string CurrentPlacementName()
        {
            if (_displayPlacementTarget == DisplayPlacementTarget.Fuel)
            {
                return "Fuel Display";
            }

            return "Vehicle Status Display";
        }

        /// <summary>
        /// Starts the cursor at the active display's centre, clamped onto the screen.
        /// </summary>
        private void SeedDisplayPlacementCursor()
        {
            _virtualCursorX = Clamp(GetCurrentDisplayX(), 0, VirtualScreenWidth - 1);
            _virtualCursorY = Clamp(GetCurrentDisplayY(), 0, VirtualScreenHeight - 1);
            _virtualCursorReady = true;
        }

        private void UpdateDisplayPlacementCursor(out int x, out int y)
        {
            if (!_virtualCursorReady)
            {
                SeedDisplayPlacementCursor();
            }

            ApplyNativeCursorFrame();

            int rawX;
            int rawY;
            // The mouse position is taken only when it lies on the virtual screen and is not
            // within 2 pixels of the top-left corner on both axes; otherwise the last cursor
            // position is kept.
            if (TryGetMousePosition(out rawX, out rawY) && IsPointInside(rawX, rawY, 0, 0, VirtualScreenWidth, VirtualScreenHeight) && (rawX > 2 || rawY > 2))
            {
                _virtualCursorX = rawX;
                _virtualCursorY = rawY;
            }

            // Stick input is added after the mouse reading, so both can move the cursor in one
            // frame. Each axis has a 0.002 dead zone and moves up to 34 pixels per frame; for
            // example, 0.5 moves 17.
            float stickX = ReadDisabledAxis(1);
            float stickY = ReadDisabledAxis(2);
            if (Math.Abs(stickX) > 0.002f || Math.Abs(stickY) > 0.002f)
            {
                _virtualCursorX = Clamp(_virtualCursorX + (int)Math.Round(stickX * 34f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = Clamp(_virtualCursorY + (int)Math.Round(stickY * 34f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        /// <summary>
        /// Moves 3 virtual pixels per frame while a key is held, or 12 with either Shift. Opposite
        /// keys cancel each other out and nothing is written.
        /// </summary>
        private void ApplyDisplayKeyboardNudge()
        {
            int moveAmount = (Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey)) ? 12 : 3;
            int deltaX = 0;
            int deltaY = 0;

            if (Game.IsKeyDownRightNow(Keys.Left) || Game.IsKeyDownRightNow(Keys.NumPad4)) deltaX -= moveAmount;
            if (Game.IsKeyDownRightNow(Keys.Right) || Game.IsKeyDownRightNow(Keys.NumPad6)) deltaX += moveAmount;
            if (Game.IsKeyDownRightNow(Keys.Up) || Game.IsKeyDownRightNow(Keys.NumPad8)) deltaY -= moveAmount;
            if (Game.IsKeyDownRightNow(Keys.Down) || Game.IsKeyDownRightNow(Keys.NumPad2)) deltaY += moveAmount;

            if (deltaX == 0 && deltaY == 0)
            {
                return;
            }

            SetCurrentDisplayPosition(Clamp(GetCurrentDisplayX() + deltaX, 0, VirtualScreenWidth - 1), Clamp(GetCurrentDisplayY() + deltaY, 0, VirtualScreenHeight - 1));
        }

        /// <summary>
        /// Each frame with any wheel movement changes scale by exactly 5, whatever the delta's
        /// size, within 70–150; at 150 scrolling up stays at 150. A failed read counts as no
        /// movement.
        /// </summary>
        private void ApplyDisplayWheelResize()
        {
            int wheel = 0;
            try
            {
                wheel = Game.GetMouseWheelDelta();
            }
            catch
            {
                wheel = 0;
            }

            if (wheel > 0)
            {
                SetCurrentDisplayScale(Clamp(GetCurrentDisplayScale() + 5, 70, 150));
            }
            else if (wheel < 0)
            {
                SetCurrentDisplayScale(Clamp(GetCurrentDisplayScale() - 5, 70, 150));
            }
        }

        /// <summary>
        /// These getters and setters route to the fuel settings only when Fuel is the target; any
        /// other value, including None, uses the status settings.
        /// </summary>
        private int GetCurrentDisplayX()
        {
            return _displayPlacementTarget == DisplayPlacementTarget.Fuel ? GetFuelDisplayXForCurrentOrientation() : _context.Config.VehicleControl.VehicleStatusDisplayX;
        }

        private int GetCurrentDisplayY()
        {
            return _displayPlacementTarget == DisplayPlacementTarget.Fuel ? GetFuelDisplayYForCurrentOrientation() : _context.Config.VehicleControl.VehicleStatusDisplayY;
        }

        private int GetCurrentDisplayScale()
        {
            return _displayPlacementTarget == DisplayPlacementTarget.Fuel ? GetFuelDisplayScaleForCurrentOrientation() : _context.Config.VehicleControl.VehicleStatusDisplayScale;
        }

        /// <summary>
        /// Writes directly into the live config, so the next frame's draw uses the new position.
        /// </summary>
        private void SetCurrentDisplayPosition(int x, int y)
        {
            if (_displayPlacementTarget == DisplayPlacementTarget.Fuel)
            {
                SetFuelDisplayPositionForCurrentOrientation(x, y);
            }
            else
            {
                _context.Config.VehicleControl.VehicleStatusDisplayX = x;
                _context.Config.VehicleControl.VehicleStatusDisplayY = y;
            }
        }

        private void SetCurrentDisplayScale(int scale)
        {
            if (_displayPlacementTarget == DisplayPlacementTarget.Fuel)
            {
                SetFuelDisplayScaleForCurrentOrientation(scale);
            }
            else
            {
                _context.Config.VehicleControl.VehicleStatusDisplayScale = scale;
            }
        }

        /// <summary>
        /// Returns the hit box in virtual pixels, centred on the display position. At scale 120 the
        /// status box is round(354 × 1.2) = 425 wide and 48 tall, and its left edge is X − 212
        /// because of integer halving.
        /// </summary>
        private void GetCurrentDisplayBoundsPixels(out int left, out int top, out int width, out int height)
        {
            float scale = Clamp(GetCurrentDisplayScale(), 70, 150) / 100f;

            if (_displayPlacementTarget == DisplayPlacementTarget.Fuel)
            {
                if (IsVerticalFuelDisplay())
                {
                    width = (int)Math.Round(36f * scale);
                    height = (int)Math.Round(166f * scale);
                }
                else
                {
                    width = (int)Math.Round(318f * scale);
                    height = (int)Math.Round(38f * scale);
                }
            }
            else
            {
                width = (int)Math.Round(354f * scale);
                height = (int)Math.Round(40f * scale);
            }

            left = GetCurrentDisplayX() - (width / 2);
            top = GetCurrentDisplayY() - (height / 2);
        }

        /// <summary>
        /// Locks a fixed set of control IDs each frame so editing input does not also act in the
        /// game; the lock lasts only the current frame, so this must run every frame.
        /// </summary>
        private static void ApplyDisplayPlacementControlLock()
        {
            ApplyNativeCursorFrame();

            DisableControl(1);
            DisableControl(2);
            DisableControl(24);
            DisableControl(25);

            DisableControl(68);
            DisableControl(69);
            DisableControl(70);
            DisableControl(91);
            DisableControl(92);
        }

        /// <summary>
        /// The two native pairs sit in separate try blocks so that if one pair fails, the other
        /// still runs. This runs more than once per frame from several callers.
        /// </summary>
        private static void ApplyNativeCursorFrame()
        {
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses control group 0; a failed native call is ignored, leaving that control enabled for
        /// the frame.
        /// </summary>
        private static void DisableControl(int control)
        {
            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, control, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the axis even while the control is disabled; on failure it returns 0, which falls
        /// inside the cursor dead zone, so the cursor does not move.
        /// </summary>
        private static float ReadDisabledAxis(int control)
        {
            try
            {
                return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, control);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Checks the Windows key state first, then the same control through both the disabled and
        /// enabled native queries, so a press is detected whether or not the control was disabled
        /// this frame.
        /// </summary>
        private static bool IsLeftMouseDown()
        {
            try
            {
                if (Game.IsKeyDownRightNow(Keys.LButton))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                bool disabledLeftMouse = NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 24);
                return disabledLeftMouse || NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, 24);
            }
            catch
            {
                return false;
            }
        }
    }
}
