/*
 * Supports the OC spray tool in three ways: it turns a direction vector into a heading, plays the
 * tool's sounds, and runs an on-screen editor that moves and resizes the canister display. Sounds
 * are wave files searched for in two audio folders. Each file is loaded once into a static cache
 * of SoundPlayer instances, and names that fail to resolve are remembered so the disk is not
 * checked again. One static slot tracks the single looping player. The editor handler calls
 * per-frame natives and keeps edge state between calls; each call locks controls, updates a
 * virtual cursor, writes drag, nudge and wheel changes straight into the config, draws the
 * display, and ends on a fresh Enter, Back or Escape press.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;
using System.Xml.Linq;
using Rage;
using Rage.Native;
using PatrolSuite.Core;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Converts a direction into a heading in degrees, from 0 up to but not including 360, with
        /// X as the first Atan2 argument so that +Y gives 0. For example, (1,0) gives 90, (0,-1)
        /// gives 180, and (-1,0) gives -90, which becomes 270. Any exception yields 0.
        /// </summary>
        private static float DirectionToHeading(Vector3 direction)
        {
            try
            {
                direction = Normalize(direction);
                double heading = Math.Atan2(direction.X, direction.Y) * 180.0 / Math.PI;
                if (heading < 0.0)
                {
                    heading += 360.0;
                }
                return (float)heading;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Starts the looping hiss only once; the _sprayLoopActive guard keeps repeated calls from
        /// restarting the looping player. The flag is set before playback, so it stays true even
        /// when no custom sample could be played, and _lastSpraySoundAt records the start in game
        /// time.
        /// </summary>
        private void StartSprayLoopSound()
        {
            if (_sprayLoopActive)
            {
                return;
            }

            _sprayLoopActive = true;
            _lastSpraySoundAt = Game.GameTime;

            // Prefer only the custom samples. Do not fall back to GTA audio for
            // the actual spray hiss.
            if (TryPlayLoopingCustomOCSound(SoundSprayBurst))
            {
                return;
            }
        }

        /// <summary>
        /// Acts only while the loop flag is set: it clears the flag and stops the looping player
        /// registered for the burst sample.
        /// </summary>
        private void StopSprayLoopSound()
        {
            if (!_sprayLoopActive)
            {
                return;
            }

            _sprayLoopActive = false;
            TryStopLoopingCustomOCSound(SoundSprayBurst);
        }

        /// <summary>
        /// Plays the dry-spray sample. If the file is missing or playback throws, it falls back to
        /// the game's frontend ERROR sound, and any failure there is ignored.
        /// </summary>
        private static void PlayDrySpraySound()
        {
            if (TryPlayCustomOCSound(SoundDrySpray))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "ERROR", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same pattern for refill, with the frontend SELECT sound as the fallback.
        /// </summary>
        private static void PlayRefillSound()
        {
            if (TryPlayCustomOCSound(SoundRefill))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(-1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a looping custom sample and records it in _activeLoopPlayer and _activeLoopFile
        /// so the stop method can find it later. Returns false for an empty name, an unresolved
        /// file, or an exception, which is logged.
        /// </summary>
        private static bool TryPlayLoopingCustomOCSound(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return false;
                }

                SoundPlayer player = GetOrCreateOCSoundPlayer(fileName);
                if (player == null)
                {
                    return false;
                }

                _activeLoopPlayer = player;
                _activeLoopFile = fileName;
                player.PlayLooping();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("OC Spray looping sound failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the recorded loop only when the requested name matches the recorded one, ignoring
        /// case. If either name is null or empty the comparison is skipped and the loop stops
        /// anyway; with nothing recorded the method does nothing.
        /// </summary>
        private static void TryStopLoopingCustomOCSound(string fileName)
        {
            try
            {
                if (_activeLoopPlayer == null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(fileName) &&
                    !string.IsNullOrEmpty(_activeLoopFile) &&
                    !string.Equals(fileName, _activeLoopFile, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _activeLoopPlayer.Stop();
                _activeLoopPlayer = null;
                _activeLoopFile = null;
            }
            catch
            {
                // The slots are cleared even when Stop throws, so the stale player is forgotten.
                _activeLoopPlayer = null;
                _activeLoopFile = null;
            }
        }

        /// <summary>
        /// Plays a one-shot through the cached player; SoundPlayer.Play plays asynchronously, so
        /// the caller is not held up while the file plays.
        /// </summary>
        private static bool TryPlayCustomOCSound(string fileName)
        {
            try
            {
                SoundPlayer player = GetOrCreateOCSoundPlayer(fileName);
                if (player == null)
                {
                    return false;
                }

                player.Play();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("OC Spray custom sound failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns one cached SoundPlayer per file name, checking in this order: empty name,
        /// known-missing set, cache, then disk. A name that fails to resolve goes into
        /// _missingSoundFiles, so later calls skip the file checks for it for as long as the set
        /// holds that name.
        /// </summary>
        private static SoundPlayer GetOrCreateOCSoundPlayer(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return null;
                }

                if (_missingSoundFiles.Contains(fileName))
                {
                    return null;
                }

                SoundPlayer cached;
                if (_soundCache.TryGetValue(fileName, out cached) && cached != null)
                {
                    return cached;
                }

                string fullPath = ResolveOCSoundPath(fileName);
                if (string.IsNullOrEmpty(fullPath))
                {
                    _missingSoundFiles.Add(fileName);
                    return null;
                }

                SoundPlayer player = new SoundPlayer(fullPath);
                try
                {
                    // LoadAsync starts reading the file in the background, so the first Play has
                    // less to do.
                    player.LoadAsync();
                }
                catch
                {
                    // LoadAsync is optional; playback still works if the file
                    // has not been pre-loaded yet.
                }

                // Only players whose path resolved reach the cache.
                _soundCache[fileName] = player;
                return player;
            }
            catch (Exception ex)
            {
                Logger.Warn("OC Spray sound load failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks in the plugin's Audio folder under OCSprayAudioFolderName first and under
        /// OCSpacedAudioFolderName second; the first existing file wins. Path or IO exceptions fall
        /// through to null, which the caller treats as missing.
        /// </summary>
        private static string ResolveOCSoundPath(string fileName)
        {
            try
            {
                string fullPath = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", OCSprayAudioFolderName, fileName);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }

                string spacedPath = Path.Combine(PatrolSuitePaths.PluginFolderPath, "Audio", OCSpacedAudioFolderName, fileName);
                if (File.Exists(spacedPath))
                {
                    return spacedPath;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Adds a yellow label prefix and enforces a minimum display time of 650 ms. A request for
        /// 400 ms therefore shows for 650 ms, while 2000 ms stays 2000 ms. Exceptions are
        /// swallowed.
        /// </summary>
        private static void ShowOCSubtitle(string message, int durationMs)
        {
            try
            {
                Game.DisplaySubtitle("~y~OC Spray~s~: " + message, Math.Max(650, durationMs));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The control lock comes first so that the disabled-control queries below still see the
        /// inputs while the game ignores them.
        /// </summary>
        private void HandleDisplayPlacementEditor()
        {
            ApplyDisplayPlacementControlLock();

            uint now = Game.GameTime;
            // Repeats the help text once more than 1200 ms have passed and shows it for 1400 ms,
            // so successive subtitles overlap with no gap. Unsigned subtraction keeps the elapsed
            // time correct if GameTime wraps.
            if (now - _lastPlacementHelpTime > 1200)
            {
                _lastPlacementHelpTime = now;
                Game.DisplaySubtitle("Move OC Spray display with mouse or arrows. Mouse wheel resizes. Enter/Backspace/Escape saves.", 1400);
            }

            int cursorX;
            int cursorY;
            UpdateDisplayPlacementCursor(out cursorX, out cursorY);

            int left;
            int top;
            int width;
            int height;
            GetDisplayBoundsPixels(out left, out top, out width, out height);

            // A drag starts only on the press edge and only when the cursor is inside the current
            // box. The offset is measured from the box centre because the config stores the
            // centre: with the centre at X 1650, width 370 (left 1465) and the cursor at 1700, the
            // offset is 50, and the centre then follows the cursor minus 50.
            bool acceptDown = IsDisabledControlPressed(InputCursorAccept) || IsDisabledControlPressed(InputAttack);
            if (acceptDown && !_leftMouseWasDown && IsPointInside(cursorX, cursorY, left, top, width, height))
            {
                _displayPlacementDragging = true;
                _dragOffsetX = cursorX - left - (width / 2);
                _dragOffsetY = cursorY - top - (height / 2);
            }
            else if (!acceptDown)
            {
                // Releasing the button ends the drag.
                _displayPlacementDragging = false;
            }

            _leftMouseWasDown = acceptDown;

            if (_displayPlacementDragging)
            {
                // While dragging, the centre is kept at least half the width and height from each
                // edge, so the whole box stays on the virtual screen.
                _context.Config.PatrolTools.OCSprayDisplayX = Clamp(cursorX - _dragOffsetX, width / 2, VirtualScreenWidth - (width / 2));
                _context.Config.PatrolTools.OCSprayDisplayY = Clamp(cursorY - _dragOffsetY, height / 2, VirtualScreenHeight - (height / 2));
            }

            // Arrow or phone-direction input moves the centre 4 units per call while held. Both
            // axes can move in the same call, and opposing keys cancel out.
            int dx = 0;
            int dy = 0;
            if (IsDisabledControlPressed(InputFrontendLeft) || IsDisabledControlPressed(InputPhoneLeft)) dx -= 4;
            if (IsDisabledControlPressed(InputFrontendRight) || IsDisabledControlPressed(InputPhoneRight)) dx += 4;
            if (IsDisabledControlPressed(InputFrontendUp) || IsDisabledControlPressed(InputPhoneUp)) dy -= 4;
            if (IsDisabledControlPressed(InputFrontendDown) || IsDisabledControlPressed(InputPhoneDown)) dy += 4;
            if (dx != 0 || dy != 0)
            {
                NudgeDisplay(dx, dy);
            }

            // The wheel changes scale by 5 percent per notch. The value is clamped to the same
            // 70..150 range that GetDisplayBoundsPixels uses.
            if (IsDisabledControlJustPressed(InputMouseWheelUp))
            {
                _context.Config.PatrolTools.OCSprayDisplayScale = Clamp(_context.Config.PatrolTools.OCSprayDisplayScale + 5, 70, 150);
            }

            if (IsDisabledControlJustPressed(InputMouseWheelDown))
            {
                _context.Config.PatrolTools.OCSprayDisplayScale = Clamp(_context.Config.PatrolTools.OCSprayDisplayScale - 5, 70, 150);
            }

            // The display is drawn from the just-updated config, so changes show in the same
            // frame.
            DrawOCCanisterMiniDisplay(now);

            bool acceptKey = IsDisabledControlPressed(InputFrontendAccept);
            bool backKey = IsDisabledControlPressed(InputFrontendCancel) || IsDisabledControlPressed(InputCursorCancel);
            bool escKey = Game.IsKeyDownRightNow(Keys.Escape);

            // Each finish key counts only on the call where it goes from up to down, as tracked by
            // the WasDown flags.
            if ((acceptKey && !_enterWasDown) || (backKey && !_placementBackWasDown) || (escKey && !_escapeWasDown))
            {
                FinishDisplayPlacementEditor(true);
            }

            // These flags are updated after the check so the next call compares against this
            // call's state.
            _enterWasDown = acceptKey;
            _placementBackWasDown = backKey;
            _escapeWasDown = escKey;
        }

        /// <summary>
        /// Leaves placement mode and returns at once if the mode is already off, so repeated calls
        /// are harmless. Position and scale were already written to the config while editing; save
        /// only decides whether the log line is written.
        /// </summary>
        private void FinishDisplayPlacementEditor(bool save)
        {
            if (!_displayPlacementMode)
            {
                return;
            }

            _displayPlacementMode = false;
            _displayPlacementDragging = false;
            // Clearing this flag makes the next editing session reseed the cursor from the display
            // centre.
            _virtualCursorReady = false;

            if (save)
            {
                Logger.Info("OC Spray display position saved.");
            }
        }

        /// <summary>
        /// Places the virtual cursor at the stored display centre, bounded to the virtual screen.
        /// </summary>
        private void SeedDisplayPlacementCursor()
        {
            _virtualCursorReady = true;
            _virtualCursorX = Clamp(GetOCSprayDisplayX(), 0, VirtualScreenWidth - 1);
            _virtualCursorY = Clamp(GetOCSprayDisplayY(), 0, VirtualScreenHeight - 1);
        }

        /// <summary>
        /// Prefers the Windows cursor mapped into virtual coordinates, but does not use a mapped
        /// point whose coordinates are both 2 or less. In that case it moves by the game's cursor
        /// axes scaled by 34, so a reading of 0.5 moves 17 units. The result is stored so the next
        /// call continues from it.
        /// </summary>
        private void UpdateDisplayPlacementCursor(out int x, out int y)
        {
            if (!_virtualCursorReady)
            {
                SeedDisplayPlacementCursor();
            }

            int desktopX;
            int desktopY;
            if (TryGetMousePosition(out desktopX, out desktopY) &&
                IsPointInside(desktopX, desktopY, 0, 0, VirtualScreenWidth, VirtualScreenHeight) && (desktopX > 2 || desktopY > 2))
            {
                _virtualCursorX = desktopX;
                _virtualCursorY = desktopY;
            }
            else
            {
                float rawX = ReadDisabledAxis(InputCursorX);
                float rawY = ReadDisabledAxis(InputCursorY);
                _virtualCursorX = Clamp(_virtualCursorX + (int)Math.Round(rawX * 34.0f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = Clamp(_virtualCursorY + (int)Math.Round(rawY * 34.0f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        /// <summary>
        /// Moves the centre by the given step and bounds it to the virtual screen, 0 through size
        /// minus 1, without regard to the box size.
        /// </summary>
        private void NudgeDisplay(int dx, int dy)
        {
            _context.Config.PatrolTools.OCSprayDisplayX = Clamp(_context.Config.PatrolTools.OCSprayDisplayX + dx, 0, VirtualScreenWidth - 1);
            _context.Config.PatrolTools.OCSprayDisplayY = Clamp(_context.Config.PatrolTools.OCSprayDisplayY + dy, 0, VirtualScreenHeight - 1);
        }

        /// <summary>
        /// Builds the pixel box from the stored centre and scale, with a base size of 370 by 126 at
        /// 100 percent. At 120 percent the box is 444 by 151 (151.2 rounded), and at 70 percent it
        /// is 259 by 88. Left and top are bounded so the box fits on screen, and Math.Max keeps the
        /// upper bound non-negative.
        /// </summary>
        private void GetDisplayBoundsPixels(out int left, out int top, out int width, out int height)
        {
            float scale = Clamp(GetOCSprayDisplayScale(), 70, 150) / 100.0f;
            width = (int)Math.Round(370.0f * scale);
            height = (int)Math.Round(126.0f * scale);
            left = Clamp(GetOCSprayDisplayX() - (width / 2), 0, Math.Max(0, VirtualScreenWidth - width));
            top = Clamp(GetOCSprayDisplayY() - (height / 2), 0, Math.Max(0, VirtualScreenHeight - height));
        }

        /// <summary>
        /// Reads the stored centre X within the virtual screen, returning a fixed default if
        /// reading the config throws.
        /// </summary>
        private int GetOCSprayDisplayX()
        {
            try { return Clamp(_context.Config.PatrolTools.OCSprayDisplayX, 0, VirtualScreenWidth - 1); }
            catch { return 1650; }
        }

        /// <summary>
        /// Reads the stored centre Y the same way, with its own fixed default.
        /// </summary>
        private int GetOCSprayDisplayY()
        {
            try { return Clamp(_context.Config.PatrolTools.OCSprayDisplayY, 0, VirtualScreenHeight - 1); }
            catch { return 820; }
        }

        /// <summary>
        /// Returns the scale percentage bounded to 70..150, with 100 as the fallback.
        /// </summary>
        private int GetOCSprayDisplayScale()
        {
            try { return Clamp(_context.Config.PatrolTools.OCSprayDisplayScale, 70, 150); }
            catch { return 100; }
        }

        /// <summary>
        /// Shows the game's mouse cursor and disables attack, aim, and cursor and frontend accept
        /// and cancel, so clicks and Enter drive the editor instead of the game. These disables
        /// last only for the current frame, so this must run on every call.
        /// </summary>
        private static void ApplyDisplayPlacementControlLock()
        {
            ApplyNativeCursorFrame();

            DisableControl(InputAttack);
            DisableControl(InputAttack2);
            DisableControl(InputAim);
            DisableControl(InputCursorAccept);
            DisableControl(InputCursorCancel);
            DisableControl(InputFrontendAccept);
            DisableControl(InputFrontendCancel);
        }

        /// <summary>
        /// Each pair of cursor natives has its own try block, so a failure in one pair still lets
        /// the other run.
        /// </summary>
        private static void ApplyNativeCursorFrame()
        {
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch { }
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch { }
        }

        private static void DisableControl(int control)
        {
            // Control group 0 is used here and in the query helpers below; errors are ignored.
            try { NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, control, true); } catch { }
        }

        /// <summary>
        /// Uses the disabled variant because the controls the editor reads are disabled for this
        /// frame by the lock.
        /// </summary>
        private static bool IsDisabledControlPressed(int control)
        {
            try { return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, control); }
            catch { return false; }
        }

        private static bool IsDisabledControlJustPressed(int control)
        {
            try { return NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, control); }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 on failure, which leaves the virtual cursor where it is.
        /// </summary>
        private static float ReadDisabledAxis(int control)
        {
            try { return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, control); }
            catch { return 0.0f; }
        }

        /// <summary>
        /// Maps the Windows cursor proportionally from primary-screen pixels to the virtual screen:
        /// on a 2560-wide desktop, a cursor at 1280 lands at half of VirtualScreenWidth.
        /// Math.Max(1, …) avoids division by zero, and positions beyond the primary screen are
        /// clamped to its edges. Returns false only on an exception.
        /// </summary>
        private static bool TryGetMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            try
            {
                Point p = Cursor.Position;
                int desktopWidth = Math.Max(1, Screen.PrimaryScreen.Bounds.Width);
                int desktopHeight = Math.Max(1, Screen.PrimaryScreen.Bounds.Height);
                x = Clamp((int)Math.Round(((float)p.X / desktopWidth) * VirtualScreenWidth), 0, VirtualScreenWidth - 1);
                y = Clamp((int)Math.Round(((float)p.Y / desktopHeight) * VirtualScreenHeight), 0, VirtualScreenHeight - 1);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Edges count as inside, so the box covers left through left plus width, inclusive.
        /// </summary>
        private static bool IsPointInside(int x, int y, int left, int top, int width, int height)
        {
            return x >= left && x <= left + width && y >= top && y <= top + height;
        }

        /// <summary>
        /// Tries the canvas renderer first and uses native drawing only when it returns false.
        /// </summary>
        private void DrawOCCanisterMiniDisplay(uint now)
        {
            if (TryUpdateOCCanvas(now))
            {
                return;
            }

            DrawOCCanisterNativeMiniDisplay(now);
        }
    }
}
