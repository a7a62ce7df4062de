/*
 * Draws the taser flashlight beam and runs an on-screen editor that lets the player drag, nudge
 * and resize the Smart Taser cartridge display, which is then rendered through a canvas renderer.
 * In each placement-mode frame, HandleDisplayPlacementEditor locks game controls, finds a virtual
 * cursor from the window mouse or disabled control axes, starts or continues a drag, applies
 * arrow-key nudges and wheel resizing, and saves on Enter, Backspace or Escape. Position and scale
 * live directly in the shared config's PatrolTools fields, which DrawCidDisplay reads when it
 * builds the canvas state. Key and button presses count only on their first frame, so the
 * previous-frame flags must be written at the end of every editor call.
 */
using System;
using System.Linq;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;
using RAGENativeUI;
using RAGENativeUI.Elements;
using RAGENativeUI.PauseMenu;
using System.Windows.Forms;
using PatrolSuite.Config;
using PatrolSuite.Core;

namespace PatrolSuite.Tools
{
    public sealed partial class SmartTaserService
    {
        /// <summary>
        /// Builds the beam from three layers: a shadow-casting spotlight reaching FlashlightRange,
        /// a plain spotlight reaching 16, and a row of point lights along the axis. Each layer has
        /// its own try, so a native that fails skips only its own layer. The beam starts 0.18 along
        /// direction, ahead of start.
        /// </summary>
        private static void DrawTaserFlashlight(Vector3 start, Vector3 direction)
        {
            Vector3 spotStart = start + (direction * 0.18f);
            try
            {
                NativeFunction.Natives.DRAW_SPOT_LIGHT_WITH_SHADOW(
                    spotStart.X,
                    spotStart.Y,
                    spotStart.Z,
                    direction.X,
                    direction.Y,
                    direction.Z,
                    (Byte)255,
                    (Byte)246,
                    (Byte)220,
                    38.0f,
                    10.5f,
                    1.75f,
                    10.0f,
                    FlashlightRange,
                    7);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.DRAW_SPOT_LIGHT(
                    spotStart.X,
                    spotStart.Y,
                    spotStart.Z,
                    direction.X,
                    direction.Y,
                    direction.Z,
                    (Byte)255,
                    (Byte)246,
                    (Byte)220,
                    34.0f,
                    9.5f,
                    2.0f,
                    9.0f,
                    16.0f);
            }
            catch
            {
            }

            try
            {
                for (Int32 i = 1; i <= 7; i++)
                {
                    // Seven point lights are placed along the beam, each spaced 1.65 farther out
                    // after a 0.85 lead. Intensity rises and range shrinks with i.
                    Vector3 cone = spotStart + (direction * (0.85f + ((Single)i * 1.65f)));
                    // Worked values: at i = 1 the light sits 2.5 out with intensity 3.12 and range
                    // 1.98; at i = 7 it sits 12.4 out with intensity 5.64 and range 0.96.
                    Single intensity = 2.7f + ((Single)i * 0.42f);
                    Single range = 2.15f - ((Single)i * 0.170f);
                    if (range < 0.65f) range = 0.65f;
                    NativeFunction.Natives.DRAW_LIGHT_WITH_RANGE(
                        cone.X,
                        cone.Y,
                        cone.Z,
                        (Byte)255,
                        (Byte)246,
                        (Byte)220,
                        intensity,
                        range);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once per frame while placement mode is on. It reads the cursor first, then the
        /// mouse button, then keyboard nudges and the wheel, and finally checks the save keys,
        /// which end the mode.
        /// </summary>
        private void HandleDisplayPlacementEditor()
        {
            ApplyDisplayPlacementControlLock();
            // The hint lasts 1500 ms and is re-shown once 1500 ms have passed, so it stays on
            // screen for as long as the editor runs.
            if (Game.GameTime - _lastPlacementHelpTime > 1500U)
            {
                _lastPlacementHelpTime = Game.GameTime;
                Game.DisplayHelp("Smart Taser Display~n~Place your mouse over the display and drag~n~Mouse wheel: resize | Arrow keys/numpad: nudge~n~ENTER / BACKSPACE / ESC: save", 1500);
            }

            Int32 mouseX;
            Int32 mouseY;
            UpdateDisplayPlacementCursor(out mouseX, out mouseY);
            Boolean leftDown = IsLeftMouseDown();

            Int32 left;
            Int32 top;
            Int32 width;
            Int32 height;
            GetCidBoundsPixels(out left, out top, out width, out height);
            Boolean insideDisplay = IsPointInside(mouseX, mouseY, left, top, width, height);

            // A drag starts only on the frame the button goes down over the display. A press
            // outside the display cancels any drag. The stored offset keeps the grab point under
            // the cursor: with the center X at 960 and a click at 1000, the offset is 40, so
            // moving the mouse to 1100 puts X at 1060.
            if (leftDown && !_leftMouseWasDown)
            {
                if (insideDisplay)
                {
                    _displayPlacementDragging = true;
                    _dragOffsetX = mouseX - _context.Config.PatrolTools.SmartTaserDisplayX;
                    _dragOffsetY = mouseY - _context.Config.PatrolTools.SmartTaserDisplayY;
                }
                else
                {
                    _displayPlacementDragging = false;
                }
            }

            if (!leftDown)
            {
                _displayPlacementDragging = false;
            }

            if (_displayPlacementDragging)
            {
                // Clamping the center to half the size from each edge keeps the whole rectangle on
                // screen. At scale 100 the width is 360, so X stays at least 180 from either side.
                _context.Config.PatrolTools.SmartTaserDisplayX = ClampInt(mouseX - _dragOffsetX, width / 2, VirtualScreenWidth - width / 2);
                _context.Config.PatrolTools.SmartTaserDisplayY = ClampInt(mouseY - _dragOffsetY, height / 2, VirtualScreenHeight - height / 2);
            }

            // Nudges only clamp the center to the screen, not the half-size margins;
            // GetCidBoundsPixels clamps the drawn rectangle separately.
            ApplyDisplayKeyboardNudge();
            ApplyDisplayWheelResize();
            ApplyNativeCursorFrame();

            Boolean enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            Boolean backDown = Game.IsKeyDownRightNow(Keys.Back);
            Boolean escapeDown = Game.IsKeyDownRightNow(Keys.Escape);
            // Saving fires once per key press, because a key already held on the previous frame
            // does not count again.
            if ((enterDown && !_enterWasDown) || (backDown && !_placementBackWasDown) || (escapeDown && !_escapeWasDown))
            {
                FinishDisplayPlacementEditor(true);
            }
            _enterWasDown = enterDown;
            _placementBackWasDown = backDown;
            _escapeWasDown = escapeDown;
            _leftMouseWasDown = leftDown;
        }

        /// <summary>
        /// The early return makes repeated calls harmless, so the config is written at most once
        /// per editing session. With save false, the mode just ends: config values changed during
        /// editing stay in memory but are not written.
        /// </summary>
        private void FinishDisplayPlacementEditor(Boolean save)
        {
            if (!_displayPlacementMode)
            {
                return;
            }

            _displayPlacementMode = false;
            _displayPlacementDragging = false;
            if (save && _context != null && _context.ConfigManager != null)
            {
                _context.ConfigManager.Save(_context.Config);
                ShowSmartTaserNotification("Display position saved.");
            }
        }

        /// <summary>
        /// Puts the cursor on the current display center, so the first editor frame starts on the
        /// display.
        /// </summary>
        private void SeedDisplayPlacementCursor()
        {
            _virtualCursorX = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayX, 0, VirtualScreenWidth - 1);
            _virtualCursorY = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayY, 0, VirtualScreenHeight - 1);
            _virtualCursorReady = true;
        }

        /// <summary>
        /// The window mouse position wins when it can be read and lies on the virtual screen.
        /// Disabled control axes 1 and 2 are then added on top, scaled by 34 pixels per unit. For
        /// example, an axis delta of 0.1 moves the cursor 3 pixels.
        /// </summary>
        private void UpdateDisplayPlacementCursor(out Int32 x, out Int32 y)
        {
            if (!_virtualCursorReady)
            {
                SeedDisplayPlacementCursor();
            }

            ApplyNativeCursorFrame();

            Int32 nativeX;
            Int32 nativeY;
            // A reading with both X and Y at 2 or less is ignored, and the cursor keeps its
            // previous position.
            if (TryGetMousePosition(out nativeX, out nativeY) &&
                IsPointInside(nativeX, nativeY, 0, 0, VirtualScreenWidth, VirtualScreenHeight) &&
                (nativeX > 2 || nativeY > 2))
            {
                _virtualCursorX = nativeX;
                _virtualCursorY = nativeY;
            }

            Single deltaX = ReadDisabledAxis(1);
            Single deltaY = ReadDisabledAxis(2);
            // When both axis deltas are 0.002 or less, the cursor is not moved by the axes.
            if (Math.Abs(deltaX) > 0.002f || Math.Abs(deltaY) > 0.002f)
            {
                _virtualCursorX = ClampInt(_virtualCursorX + (Int32)Math.Round(deltaX * 34.0f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = ClampInt(_virtualCursorY + (Int32)Math.Round(deltaY * 34.0f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        private void ApplyDisplayKeyboardNudge()
        {
            // Holding Shift moves 12 pixels per frame; otherwise the step is 3. There is no edge
            // check, so a held key keeps moving the display every frame. Opposite keys held
            // together cancel out.
            Int32 amount = Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) ? 12 : 3;
            Int32 dx = 0;
            Int32 dy = 0;

            if (Game.IsKeyDownRightNow(Keys.Left) || Game.IsKeyDownRightNow(Keys.NumPad4)) dx -= amount;
            if (Game.IsKeyDownRightNow(Keys.Right) || Game.IsKeyDownRightNow(Keys.NumPad6)) dx += amount;
            if (Game.IsKeyDownRightNow(Keys.Up) || Game.IsKeyDownRightNow(Keys.NumPad8)) dy -= amount;
            if (Game.IsKeyDownRightNow(Keys.Down) || Game.IsKeyDownRightNow(Keys.NumPad2)) dy += amount;

            if (dx == 0 && dy == 0)
            {
                return;
            }

            _context.Config.PatrolTools.SmartTaserDisplayX = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayX + dx, 0, VirtualScreenWidth - 1);
            _context.Config.PatrolTools.SmartTaserDisplayY = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayY + dy, 0, VirtualScreenHeight - 1);
        }

        /// <summary>
        /// Each frame with a nonzero wheel delta changes the scale by exactly 5, whatever the
        /// delta's size, and keeps it within 60–150. If reading the wheel throws, it is treated as
        /// no movement.
        /// </summary>
        private void ApplyDisplayWheelResize()
        {
            Int32 wheelDelta = 0;
            try
            {
                wheelDelta = Game.GetMouseWheelDelta();
            }
            catch
            {
                wheelDelta = 0;
            }

            if (wheelDelta > 0)
            {
                _context.Config.PatrolTools.SmartTaserDisplayScale = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayScale + 5, 60, 150);
            }
            else if (wheelDelta < 0)
            {
                _context.Config.PatrolTools.SmartTaserDisplayScale = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayScale - 5, 60, 150);
            }
        }

        /// <summary>
        /// The base size is 360 x 174 pixels at scale 100, so scale 150 gives 540 x 261. The
        /// top-left corner is clamped so the box stays on screen: a center X of 100 at scale 100
        /// gives a left edge of -80, which is clamped to 0. Math.Max keeps the upper bound at least
        /// 0.
        /// </summary>
        private void GetCidBoundsPixels(out Int32 left, out Int32 top, out Int32 width, out Int32 height)
        {
            Single scale = GetCidScale();
            width = (Int32)Math.Round(360.0f * scale);
            height = (Int32)Math.Round(174.0f * scale);
            left = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayX - (width / 2), 0, Math.Max(0, VirtualScreenWidth - width));
            top = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayY - (height / 2), 0, Math.Max(0, VirtualScreenHeight - height));
        }

        /// <summary>
        /// Turns the stored pixel center into a 0–1 fraction of the virtual screen width;
        /// GetCidCenterY does the same for height.
        /// </summary>
        private Single GetCidCenterX()
        {
            return ClampInt(_context.Config.PatrolTools.SmartTaserDisplayX, 0, VirtualScreenWidth - 1) / (Single)VirtualScreenWidth;
        }

        private Single GetCidCenterY()
        {
            return ClampInt(_context.Config.PatrolTools.SmartTaserDisplayY, 0, VirtualScreenHeight - 1) / (Single)VirtualScreenHeight;
        }

        private Single GetCidScale()
        {
            // An out-of-range stored value such as 200 is clamped to 150, giving a factor of 1.5.
            Int32 configured = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayScale, 60, 150);
            return configured / 100.0f;
        }

        /// <summary>
        /// Control-disable natives act only for the current frame, so the editor calls this every
        /// frame to keep these inputs from reaching the game while it edits.
        /// </summary>
        private static void ApplyDisplayPlacementControlLock()
        {
            ApplyNativeCursorFrame();
            DisableControl(1);
            DisableControl(2);
            DisableControl(InputAttack);
            DisableControl(25);
            DisableControl(68);
            DisableControl(69);
            DisableControl(70);
            DisableControl(91);
            DisableControl(92);
        }

        /// <summary>
        /// The two native pairs are in separate tries, so a failure in one pair still lets the
        /// other run.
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

        private static void DisableControl(Int32 control)
        {
            try
            {
                // Uses control group 0, the same group ReadDisabledAxis and IsLeftMouseDown read
                // from.
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, control, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a control's value even while it is disabled, so the locked axes can still move the
        /// virtual cursor. If the read fails, it returns 0, which means no movement.
        /// </summary>
        private static Single ReadDisabledAxis(Int32 control)
        {
            try
            {
                return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<Single>(0, control);
            }
            catch
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Shows the cartridge display (CID) through the canvas widget. Unless forced, as the
        /// placement editor does, it follows SmartTaserShowCartridgeCount. After one canvas
        /// failure the display stays off for the session.
        /// </summary>
        private void DrawCidDisplay(Boolean force = false)
        {
            // Once _cidCanvasUnavailable is set, every later call returns here, so the canvas is
            // never retried.
            if (_cidCanvasUnavailable || _context == null || _context.Config == null)
            {
                return;
            }

            if (!force && !_context.Config.PatrolTools.SmartTaserShowCartridgeCount)
            {
                HideCidDisplay();
                return;
            }

            try
            {
                // The renderer is created on first use and again after DisposeCidRenderer clears
                // it.
                if (_cidCanvasRenderer == null) _cidCanvasRenderer = new SmartTaserCanvasRenderer();

                uint now = Game.GameTime;
                Boolean reloadBlocked = IsReloadBlockActive();
                Int32 remaining = ShotsRemaining;
                // The charge fills over the 850 ms reload block after each shot.
                Single charge = reloadBlocked ? Math.Min(1f, (now - _lastShotTime) / (Single)ShotReloadBlockMs) : 1f;

                // When no shots remain, the charge is reported as 0 even during a reload block. If
                // the block is 850 ms, a shot fired 425 ms ago gives a charge of 0.5.
                _cidCanvasRenderer.Update(new SmartTaserCanvasState
                {
                    Visible = true,
                    PlacementMode = _displayPlacementMode,
                    X = _context.Config.PatrolTools.SmartTaserDisplayX,
                    Y = _context.Config.PatrolTools.SmartTaserDisplayY,
                    Scale = ClampInt(_context.Config.PatrolTools.SmartTaserDisplayScale, 60, 150),
                    CursorVisible = _displayPlacementMode,
                    CursorX = _virtualCursorX,
                    CursorY = _virtualCursorY,
                    MaxCartridges = GetConfiguredCartridges(),
                    RemainingCartridges = remaining,
                    ChargeProgress = remaining <= 0 ? 0f : charge,
                    Empty = remaining <= 0,
                    ReloadBlocked = reloadBlocked,
                    HasActiveBarbs = HasActiveBarbs,
                    ActiveProbes = ActiveProbeCount(),
                    ActiveTargets = ActiveBarbedTargetCount(),
                    Reactivating = now < _reactivationVisualUntil,
                    DriveStunActive = now < _driveStunVisualUntil,
                    FlashlightEnabled = _flashlightEnabled,
                    Status = StatusText.ToUpperInvariant(),
                    Detail = HasActiveBarbs ? BarbStatusText : null
                });
            }
            catch (Exception ex)
            {
                // The flag is set before hiding, so any failed frame permanently stops further
                // drawing attempts.
                _cidCanvasUnavailable = true;
                HideCidDisplay();
                Logger.Warn("Smart Taser display failed: " + ex.Message);
            }
        }

        private void HideCidDisplay()
        {
            if (_cidCanvasRenderer != null)
            {
                _cidCanvasRenderer.Hide();
            }
        }

        /// <summary>
        /// Exceptions from Dispose are swallowed, and the field is always cleared, so the next draw
        /// builds a new renderer.
        /// </summary>
        private void DisposeCidRenderer()
        {
            try
            {
                if (_cidCanvasRenderer != null)
                {
                    _cidCanvasRenderer.Dispose();
                }
            }
            catch
            {
            }

            _cidCanvasRenderer = null;
        }

        private static Int32 ClampInt(Int32 value, Int32 min, Int32 max)
        {
            // If min exceeds max, values below min return min and all others return max.
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// The RAGE key state is checked first. If it reports the button up or throws, the disabled
        /// attack control is read instead, because the control lock disables InputAttack. If both
        /// reads fail, it returns false.
        /// </summary>
        private static Boolean IsLeftMouseDown()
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
                return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<Boolean>(0, InputAttack);
            }
            catch
            {
                return false;
            }
        }

        private static Boolean IsPointInside(Int32 x, Int32 y, Int32 left, Int32 top, Int32 width, Int32 height)
        {
            // Edges are inclusive, so a box of width w covers w + 1 pixel columns.
            return x >= left && x <= left + width && y >= top && y <= top + height;
        }

        /// <summary>
        /// The cursor in the game window's client area, scaled to 1920x1080; the game's mouse
        /// state is used when the window cannot be read.
        /// </summary>
        private static Boolean TryGetMousePosition(out Int32 x, out Int32 y)
        {
            // Both outputs start at zero, so a failed attempt returns false with (0, 0).
            x = 0;
            y = 0;

            try
            {
                IntPtr hwnd = GetForegroundWindow();
                NativePoint point;
                NativeRect rect;
                if (hwnd != IntPtr.Zero && GetCursorPos(out point) && ScreenToClient(hwnd, ref point) && GetClientRect(hwnd, out rect))
                {
                    Int32 clientWidth = Math.Max(1, rect.Right - rect.Left);
                    Int32 clientHeight = Math.Max(1, rect.Bottom - rect.Top);
                    // A cursor outside the client area goes to the game mouse fallback. Inside it,
                    // the point is scaled proportionally: with a 1280-pixel-wide client, X = 640
                    // maps to half the virtual width.
                    if (point.X >= 0 && point.Y >= 0 && point.X <= clientWidth && point.Y <= clientHeight)
                    {
                        x = ClampInt((Int32)Math.Round((point.X / (Single)clientWidth) * VirtualScreenWidth), 0, VirtualScreenWidth - 1);
                        y = ClampInt((Int32)Math.Round((point.Y / (Single)clientHeight) * VirtualScreenHeight), 0, VirtualScreenHeight - 1);
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The game's mouse coordinates are returned as reported, without the client-area
                // scaling above. A null state returns false.
                MouseState state = Game.GetMouseState();
                if (state == null)
                {
                    return false;
                }

                x = state.X;
                y = state.Y;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
