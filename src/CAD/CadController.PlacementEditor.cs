/*
 * Runs an in-game editor that lets the player move and resize the CAD display, and supplies the
 * labels, palettes and colors the display draws with. HandlePlacementEditor is called once per
 * frame while placement mode is on. It reads a virtual cursor from UpdatePlacementCursor, drags
 * the display's centre point, applies arrow-key nudges and wheel resizing, and writes the results
 * straight into _context.Config.PatrolLinkCad. GetCadDisplayBoundsPixels and
 * TransformCadBoundsToPixels turn those stored centre and scale values into pixel rectangles.
 * FinishPlacementEditor ends the session and can persist the config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using Rage.Native;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Handles one frame of placement editing. The order matters: the hit-test rectangle comes
        /// from the current config, and the edge-detection flags are stored only after every check
        /// has read them.
        /// </summary>
        private void HandlePlacementEditor()
        {
            ApplyCadPlacementControlLock();

            int width;
            int height;
            int left;
            int top;
            // These bounds come from last frame's centre and scale, so a click is tested against
            // the rectangle the player currently sees.
            GetCadDisplayBoundsPixels(out left, out top, out width, out height);

            int x;
            int y;
            UpdatePlacementCursor(out x, out y);
            bool mouseDown = IsLeftMouseDown();

            // The hint is shown again every 1500 ms and lasts 1200 ms, so it stays up with short
            // gaps while the editor is open.
            if (Game.GameTime - _lastPlacementHelpTime > 1500)
            {
                _lastPlacementHelpTime = Game.GameTime;
                Game.DisplaySubtitle("Move CompuPro with mouse/arrows. Mouse wheel resizes. Enter/Backspace saves.", 1200);
            }

            // Drawing happens before this frame's drag, nudge and resize are applied, so the
            // display trails the input by one frame.
            Draw(true);

            // A drag starts only when the mouse goes from up to down. Holding the button while the
            // cursor moves onto the display does not pick it up.
            if (mouseDown && !_leftMouseWasDown)
            {
                if (IsPointInside(x, y, left, top, width, height))
                {
                    _placementDragging = true;
                    // The offset is measured from the stored centre, not from the top-left corner.
                    // The point the player grabbed stays under the cursor while dragging.
                    _dragOffsetX = x - _context.Config.PatrolLinkCad.CadDisplayX;
                    _dragOffsetY = y - _context.Config.PatrolLinkCad.CadDisplayY;
                }
                else
                {
                    _placementDragging = false;
                }
            }
            // Releasing the button always ends the drag, even if the press started it in this same
            // frame.
            if (!mouseDown)
            {
                _placementDragging = false;
            }

            if (_placementDragging)
            {
                // The centre is limited to half the display size from each edge, so a dragged
                // display stays fully on the virtual screen.
                _context.Config.PatrolLinkCad.CadDisplayX = Clamp(x - _dragOffsetX, width / 2, VirtualScreenWidth - width / 2);
                _context.Config.PatrolLinkCad.CadDisplayY = Clamp(y - _dragOffsetY, height / 2, VirtualScreenHeight - height / 2);
            }

            // Nudge and resize run after the drag, so while dragging, arrow keys add to the
            // position the mouse set. The nudge clamps to the whole screen (0 to size minus 1),
            // not to the half-size margins the drag uses.
            ApplyPlacementKeyboardNudge();
            ApplyPlacementWheelResize();
            ApplyNativeCursorFrame();

            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool backDown = Game.IsKeyDownRightNow(Keys.Back);
            // Enter and Backspace both save, and only when the key goes from up to down. Holding
            // either key saves once rather than every frame.
            if ((enterDown && !_enterWasDown) || (backDown && !_backWasDown))
            {
                FinishPlacementEditor(true);
            }
            // These previous-state flags must be written after all the edge tests above. Writing
            // them earlier would make every press look like a held key.
            _enterWasDown = enterDown;
            _backWasDown = backDown;
            _leftMouseWasDown = mouseDown;
        }

        /// <summary>
        /// Ends the editor. Edits were made directly on _context.Config, so calling this with save
        /// false leaves them in memory; it just skips writing them through ConfigManager.
        /// </summary>
        private void FinishPlacementEditor(bool save)
        {
            // The guard makes a second call harmless: nothing is saved or announced again once
            // placement mode is off.
            if (!_placementMode) return;
            _placementMode = false;
            _placementDragging = false;
            // Clearing this forces the next session to seed the cursor again from the saved
            // display centre.
            _virtualCursorReady = false;
            // Nothing is persisted and no notification is shown when ConfigManager is null.
            if (save && _context.ConfigManager != null)
            {
                _context.ConfigManager.Save(_context.Config);
                Game.DisplayNotification("~b~Patrol Suite~s~: CompuPro display position saved.");
            }
        }

        /// <summary>
        /// Starts the virtual cursor at the display's stored centre, clamped to 0 through screen
        /// size minus 1 on each axis.
        /// </summary>
        private void SeedPlacementCursor()
        {
            _virtualCursorX = Clamp(_context.Config.PatrolLinkCad.CadDisplayX, 0, VirtualScreenWidth - 1);
            _virtualCursorY = Clamp(_context.Config.PatrolLinkCad.CadDisplayY, 0, VirtualScreenHeight - 1);
            _virtualCursorReady = true;
        }

        /// <summary>
        /// Builds the cursor position in three layers: the seeded or previous value, then the
        /// window mouse position if it is usable, then the disabled look axes as a relative offset.
        /// Both the mouse and the look input therefore affect the same frame.
        /// </summary>
        private void UpdatePlacementCursor(out int x, out int y)
        {
            if (!_virtualCursorReady) SeedPlacementCursor();
            ApplyNativeCursorFrame();

            int windowX;
            int windowY;
            // The window mouse is used only when it lies inside the virtual screen and is not in
            // the 3-by-3 corner at the origin. A reading where both x and y are 2 or less is
            // ignored, and the last cursor position is kept.
            if (TryGetWindowMousePosition(out windowX, out windowY) &&
                IsPointInside(windowX, windowY, 0, 0, VirtualScreenWidth, VirtualScreenHeight) &&
                (windowX > 2 || windowY > 2))
            {
                _virtualCursorX = windowX;
                _virtualCursorY = windowY;
            }

            // Axes 1 and 2 are read as relative motion. Movement is applied only when either value
            // exceeds 0.002 in magnitude, which filters tiny noise.
            float lookX = ReadDisabledAxis(1);
            float lookY = ReadDisabledAxis(2);
            if (Math.Abs(lookX) > 0.002f || Math.Abs(lookY) > 0.002f)
            {
                // Each axis unit moves the cursor by 34 pixels before rounding. For example, lookX
                // 0.1 gives 3.4, which rounds to 3, so the cursor moves 3 pixels right and stays
                // clamped to the screen.
                _virtualCursorX = Clamp(_virtualCursorX + (int)Math.Round(lookX * 34f), 0, VirtualScreenWidth - 1);
                _virtualCursorY = Clamp(_virtualCursorY + (int)Math.Round(lookY * 34f), 0, VirtualScreenHeight - 1);
            }

            x = _virtualCursorX;
            y = _virtualCursorY;
        }

        private void ApplyPlacementKeyboardNudge()
        {
            // Holding either Shift key raises the step from 3 to 12 pixels per frame. Because this
            // runs every frame, a held key keeps moving the display.
            int step = Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey)
                ? 12
                : 3;
            int dx = 0;
            int dy = 0;

            // Arrow keys and numpad 4/6/8/2 add together. Pressing Left and Right together cancels
            // out to zero, and the method returns early without changing anything.
            if (Game.IsKeyDownRightNow(Keys.Left) || Game.IsKeyDownRightNow(Keys.NumPad4)) dx -= step;
            if (Game.IsKeyDownRightNow(Keys.Right) || Game.IsKeyDownRightNow(Keys.NumPad6)) dx += step;
            if (Game.IsKeyDownRightNow(Keys.Up) || Game.IsKeyDownRightNow(Keys.NumPad8)) dy -= step;
            if (Game.IsKeyDownRightNow(Keys.Down) || Game.IsKeyDownRightNow(Keys.NumPad2)) dy += step;
            if (dx == 0 && dy == 0) return;

            // The nudged centre is clamped to the full screen range, so the display can end partly
            // off-screen. GetCadDisplayBoundsPixels later pins its left and top to the visible
            // area.
            _context.Config.PatrolLinkCad.CadDisplayX = Clamp(_context.Config.PatrolLinkCad.CadDisplayX + dx, 0, VirtualScreenWidth - 1);
            _context.Config.PatrolLinkCad.CadDisplayY = Clamp(_context.Config.PatrolLinkCad.CadDisplayY + dy, 0, VirtualScreenHeight - 1);
        }

        /// <summary>
        /// Changes the scale percentage by exactly 5 per frame in the wheel's direction, whatever
        /// the delta's size, and keeps it between 70 and 125.
        /// </summary>
        private void ApplyPlacementWheelResize()
        {
            int wheelDelta = 0;
            // A failing wheel read counts as no movement, so resizing never stops the rest of the
            // frame.
            try { wheelDelta = Game.GetMouseWheelDelta(); } catch { wheelDelta = 0; }
            if (wheelDelta > 0) _context.Config.PatrolLinkCad.CadDisplayScale = Clamp(_context.Config.PatrolLinkCad.CadDisplayScale + 5, 70, 125);
            else if (wheelDelta < 0) _context.Config.PatrolLinkCad.CadDisplayScale = Clamp(_context.Config.PatrolLinkCad.CadDisplayScale - 5, 70, 125);
        }
        /// <summary>
        /// Gives the display rectangle in pixels: a 1440 by 850 base scaled by the stored
        /// percentage and centred on the stored point.
        /// </summary>
        private void GetCadDisplayBoundsPixels(out int left, out int top, out int width, out int height)
        {
            // The scale is clamped again here, so an out-of-range value loaded from config still
            // yields a size between 70% and 125%.
            float scale = Clamp(_context.Config.PatrolLinkCad.CadDisplayScale, 70, 125) / 100f;
            // At scale 125 the height is 1062.5, and Math.Round's default to-even rounding gives
            // 1062. At scale 70 the size is 1008 by 595.
            width = (int)Math.Round(1440f * scale);
            height = (int)Math.Round(850f * scale);
            // For example, with scale 100 and centre X 960, left is 960 minus 720, which is 240.
            // If the display is wider than the screen, the upper limit becomes 0 and left is
            // pinned to 0.
            left = Clamp(_context.Config.PatrolLinkCad.CadDisplayX - width / 2, 0, Math.Max(0, VirtualScreenWidth - width));
            top = Clamp(_context.Config.PatrolLinkCad.CadDisplayY - height / 2, 0, Math.Max(0, VirtualScreenHeight - height));
        }

        /// <summary>
        /// Maps a rectangle given in normalized display coordinates to screen pixels. The
        /// normalized point 0.5, 0.5 lands on the stored centre, and offsets from it are multiplied
        /// by the scale.
        /// </summary>
        private void TransformCadBoundsToPixels(
            float leftNorm,
            float topNorm,
            float widthNorm,
            float heightNorm,
            out int left,
            out int top,
            out int width,
            out int height)
        {
            float scale = Clamp(_context.Config.PatrolLinkCad.CadDisplayScale, 70, 125) / 100f;
            // The centre is divided by the fixed 1920 by 1080 reference, while the results below
            // are multiplied by VirtualScreenWidth and VirtualScreenHeight.
            float anchorX = Clamp(_context.Config.PatrolLinkCad.CadDisplayX, 0, VirtualScreenWidth) / 1920f;
            float anchorY = Clamp(_context.Config.PatrolLinkCad.CadDisplayY, 0, VirtualScreenHeight) / 1080f;

            // For example, with leftNorm 0.25, scale 0.8 and anchor 0.5, the result is 0.5 plus
            // (minus 0.25 times 0.8), which is 0.3 of the screen width.
            float transformedLeft = anchorX + ((leftNorm - 0.5f) * scale);
            float transformedTop = anchorY + ((topNorm - 0.5f) * scale);
            // Width and height are never below 1 pixel, so a zero-size input still produces a
            // drawable rectangle.
            width = Math.Max(1, (int)Math.Round(widthNorm * VirtualScreenWidth * scale));
            height = Math.Max(1, (int)Math.Round(heightNorm * VirtualScreenHeight * scale));

            left = (int)Math.Round(transformedLeft * VirtualScreenWidth);
            top = (int)Math.Round(transformedTop * VirtualScreenHeight);
        }

        /// <summary>
        /// Gives a descriptive class label for a CompuPro vehicle record. It tries emergency flags
        /// first, then the live vehicle's native class, then keyword matching on the model and
        /// flags text. Any exception, or no match, yields "Auto".
        /// </summary>
        private static string GetVehicleClassLabel(Providers.Records.CompuProVehicleRecord record)
        {
            try
            {
                Rage.Vehicle vehicle = record == null ? null : record.Vehicle;
                // If the record's own vehicle no longer exists, the vehicle from its source hit is
                // used instead.
                if (!SafeEntity.Exists(vehicle) && record != null && record.SourceHit != null)
                {
                    vehicle = record.SourceHit.Vehicle;
                }
                // An emergency flag in the record text wins before any entity checks are made.
                if (EmergencyVehicleGuard.TextContainsEmergencyVehicleFlag(record == null ? string.Empty : record.Flags ?? string.Empty))
                {
                    return "Emergency";
                }
                if (SafeEntity.Exists(vehicle))
                {
                    if (EmergencyVehicleGuard.HasEmergencyVehicleMetaFlag(vehicle))
                    {
                        return "Emergency";
                    }

                    int vehicleClass = NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle);
                    return GetVehicleClassLabelFromNativeClass(vehicleClass);
                }

                // Keyword matching runs only when no live vehicle exists. Tests run in order and
                // the first match wins: a model "POLICE VAN" gives "Emergency", not "Van".
                string metadata = ((record == null ? string.Empty : record.Model ?? string.Empty) + " " + (record == null ? string.Empty : record.Flags ?? string.Empty)).ToUpperInvariant();
                if (metadata.IndexOf("EMERGENCY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("POLICE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("AMBULANCE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("FIRE", StringComparison.OrdinalIgnoreCase) >= 0) return "Emergency";
                if (metadata.IndexOf("BIKE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("MOTOR", StringComparison.OrdinalIgnoreCase) >= 0) return "Motorcycle";
                if (metadata.IndexOf("TRUCK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("SEMI", StringComparison.OrdinalIgnoreCase) >= 0) return "Truck";
                if (metadata.IndexOf("VAN", StringComparison.OrdinalIgnoreCase) >= 0) return "Van";
                if (metadata.IndexOf("SUV", StringComparison.OrdinalIgnoreCase) >= 0) return "SUV";
                if (metadata.IndexOf("BOAT", StringComparison.OrdinalIgnoreCase) >= 0) return "Boat";
                if (metadata.IndexOf("HELI", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("PLANE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    metadata.IndexOf("AIR", StringComparison.OrdinalIgnoreCase) >= 0) return "Aircraft";
            }
            catch
            {
            }

            return "Auto";
        }

        /// <summary>
        /// Gives a short uppercase class tag for an ALPR hit. Unlike the record overload, it maps
        /// only a few native classes and has no text fallback. A van (class 12) or a missing
        /// vehicle gives "AUTO".
        /// </summary>
        private static string GetVehicleClassLabel(Data.AlprHitRecord hit)
        {
            try
            {
                Rage.Vehicle vehicle = hit == null ? null : hit.Vehicle;
                // The emergency flag is looked for in ReturnStatus, before the vehicle is checked.
                if (hit != null && EmergencyVehicleGuard.TextContainsEmergencyVehicleFlag(hit.ReturnStatus))
                {
                    return "EMERG";
                }
                if (SafeEntity.Exists(vehicle))
                {
                    if (EmergencyVehicleGuard.HasEmergencyVehicleMetaFlag(vehicle))
                    {
                        return "EMERG";
                    }
                    int vehicleClass = NativeFunction.Natives.GET_VEHICLE_CLASS<int>(vehicle);
                    // Class 10 and class 20 both give "TRUCK", and class 18 gives "EMERG" even
                    // when the meta flag check above did not fire.
                    if (vehicleClass == 8) return "MOTO";
                    if (vehicleClass == 10 || vehicleClass == 20) return "TRUCK";
                    if (vehicleClass == 18) return "EMERG";
                    if (vehicleClass == 14) return "BOAT";
                    if (vehicleClass == 15 || vehicleClass == 16) return "AIR";
                    if (vehicleClass == 2) return "SUV";
                }
            }
            catch
            {
            }

            return "AUTO";
        }

        /// <summary>
        /// Maps each native class from 0 to 22 to one label. Any other value gives "Auto".
        /// </summary>
        private static string GetVehicleClassLabelFromNativeClass(int vehicleClass)
        {
            switch (vehicleClass)
            {
                case 0: return "Compact";
                case 1: return "Sedan";
                case 2: return "SUV";
                case 3: return "Coupe";
                case 4: return "Muscle";
                case 5: return "Classic";
                case 6: return "Sports";
                case 7: return "Super";
                case 8: return "Motorcycle";
                case 9: return "Off-Road";
                case 10: return "Industrial";
                case 11: return "Utility";
                case 12: return "Van";
                case 13: return "Bicycle";
                case 14: return "Boat";
                case 15: return "Helicopter";
                case 16: return "Aircraft";
                case 17: return "Service";
                case 18: return "Emergency";
                case 19: return "Military";
                case 20: return "Commercial";
                case 21: return "Rail";
                case 22: return "Open Wheel";
                default: return "Auto";
            }
        }

        /// <summary>
        /// Sorts a firearm record by substring matching on its weapon type and model name. The
        /// checks run in a fixed order and the first hit wins; for example, "CARBINE RIFLE" gives
        /// "Rifle". A null record gives a blank string, which matches nothing, so the result is
        /// "Firearm".
        /// </summary>
        private static string GetFirearmClassLabel(Providers.Records.CompuProFirearmRecord record)
        {
            string weapon = ((record == null ? string.Empty : record.WeaponType) + " " + (record == null ? string.Empty : record.ModelName)).ToUpperInvariant();
            if (weapon.IndexOf("TASER", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("STUN", StringComparison.OrdinalIgnoreCase) >= 0) return "Taser";
            if (weapon.IndexOf("OC", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("SPRAY", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("LESS", StringComparison.OrdinalIgnoreCase) >= 0) return "Less-Lethal";
            if (weapon.IndexOf("SHOTGUN", StringComparison.OrdinalIgnoreCase) >= 0) return "Shotgun";
            if (weapon.IndexOf("RIFLE", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("CARBINE", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("ASSAULT", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("LONG", StringComparison.OrdinalIgnoreCase) >= 0) return "Rifle";
            if (weapon.IndexOf("SMG", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("SUBMACHINE", StringComparison.OrdinalIgnoreCase) >= 0) return "SMG";
            if (weapon.IndexOf("MELEE", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("BATON", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("KNIFE", StringComparison.OrdinalIgnoreCase) >= 0) return "Melee";
            if (weapon.IndexOf("EXPLOS", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("GRENADE", StringComparison.OrdinalIgnoreCase) >= 0) return "Explosive";
            if (weapon.IndexOf("PISTOL", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("HANDGUN", StringComparison.OrdinalIgnoreCase) >= 0 || weapon.IndexOf("REVOLVER", StringComparison.OrdinalIgnoreCase) >= 0) return "Handgun";
            return "Firearm";
        }

        /// <summary>
        /// Picks the palette by its normalized name, compared without regard to case. An unknown
        /// name, or the "Classic Navy" default from normalization, falls through to the last
        /// constructor call.
        /// </summary>
        private CadPalette GetCurrentPalette()
        {
            string palette = NormalizeCadPaletteName(_context.Config.PatrolLinkCad.CadColorPalette);
            if (palette.Equals("Grey", StringComparison.OrdinalIgnoreCase)) return new CadPalette(32, 34, 38, 16, 18, 22, 18, 20, 24, 76, 82, 92, 170, 180, 192, 242, 246, 250);
            if (palette.Equals("Dark Grey", StringComparison.OrdinalIgnoreCase)) return new CadPalette(18, 20, 23, 8, 9, 11, 8, 10, 12, 58, 62, 70, 132, 140, 152, 240, 244, 248);
            if (palette.Equals("Blue", StringComparison.OrdinalIgnoreCase)) return new CadPalette(12, 38, 64, 7, 19, 32, 9, 28, 45, 38, 92, 145, 55, 160, 230, 210, 235, 255);
            if (palette.Equals("Dark Blue", StringComparison.OrdinalIgnoreCase)) return new CadPalette(5, 18, 42, 3, 10, 24, 4, 12, 28, 18, 48, 100, 56, 120, 235, 220, 238, 255);
            if (palette.Equals("Light Blue", StringComparison.OrdinalIgnoreCase)) return new CadPalette(20, 62, 90, 9, 28, 42, 12, 36, 52, 45, 132, 182, 125, 220, 255, 235, 250, 255);
            if (palette.Equals("Cyan", StringComparison.OrdinalIgnoreCase)) return new CadPalette(8, 44, 54, 4, 24, 30, 5, 28, 36, 22, 110, 132, 68, 235, 255, 230, 255, 255);
            if (palette.Equals("Teal", StringComparison.OrdinalIgnoreCase)) return new CadPalette(10, 42, 40, 5, 22, 22, 6, 28, 28, 28, 105, 96, 65, 220, 205, 225, 255, 248);
            if (palette.Equals("Green", StringComparison.OrdinalIgnoreCase)) return new CadPalette(8, 28, 22, 4, 18, 14, 6, 24, 18, 28, 92, 60, 60, 205, 120, 180, 255, 205);
            if (palette.Equals("DGreen", StringComparison.OrdinalIgnoreCase)) return new CadPalette(4, 18, 12, 3, 13, 9, 4, 18, 12, 18, 70, 44, 72, 190, 110, 220, 255, 220);
            if (palette.Equals("Olive", StringComparison.OrdinalIgnoreCase)) return new CadPalette(32, 36, 16, 18, 20, 9, 20, 23, 10, 88, 98, 38, 190, 205, 95, 248, 255, 200);
            if (palette.Equals("Yellow", StringComparison.OrdinalIgnoreCase)) return new CadPalette(44, 38, 10, 22, 20, 7, 26, 22, 8, 110, 92, 22, 255, 220, 60, 255, 245, 180);
            if (palette.Equals("Amber", StringComparison.OrdinalIgnoreCase)) return new CadPalette(32, 28, 18, 20, 17, 11, 24, 20, 13, 115, 78, 20, 210, 145, 35, 255, 222, 150);
            if (palette.Equals("Orange", StringComparison.OrdinalIgnoreCase)) return new CadPalette(46, 24, 8, 24, 12, 5, 28, 14, 6, 125, 58, 18, 255, 126, 40, 255, 228, 190);
            if (palette.Equals("Red", StringComparison.OrdinalIgnoreCase)) return new CadPalette(48, 12, 12, 24, 8, 8, 24, 7, 7, 120, 28, 28, 235, 70, 70, 255, 225, 225);
            if (palette.Equals("Crimson", StringComparison.OrdinalIgnoreCase)) return new CadPalette(54, 16, 22, 28, 8, 12, 22, 7, 10, 126, 36, 48, 225, 68, 82, 255, 224, 228);
            if (palette.Equals("Pink", StringComparison.OrdinalIgnoreCase)) return new CadPalette(52, 18, 42, 25, 10, 22, 24, 8, 20, 120, 42, 92, 255, 105, 185, 255, 228, 245);
            if (palette.Equals("Purple", StringComparison.OrdinalIgnoreCase)) return new CadPalette(32, 20, 58, 18, 11, 34, 14, 9, 28, 92, 58, 150, 180, 112, 245, 238, 226, 255);
            if (palette.Equals("Violet", StringComparison.OrdinalIgnoreCase)) return new CadPalette(42, 22, 76, 22, 12, 42, 18, 10, 34, 108, 66, 176, 198, 128, 255, 242, 232, 255);
            if (palette.Equals("Brown", StringComparison.OrdinalIgnoreCase)) return new CadPalette(38, 26, 16, 22, 14, 9, 22, 14, 9, 102, 66, 38, 190, 132, 78, 250, 226, 190);
            if (palette.Equals("Tan", StringComparison.OrdinalIgnoreCase)) return new CadPalette(48, 38, 24, 28, 22, 14, 24, 20, 14, 120, 90, 42, 218, 165, 84, 255, 230, 178);
            if (palette.Equals("White", StringComparison.OrdinalIgnoreCase)) return new CadPalette(28, 30, 34, 12, 14, 16, 14, 16, 18, 90, 96, 108, 235, 240, 245, 255, 255, 255);
            if (palette.Equals("Black", StringComparison.OrdinalIgnoreCase)) return new CadPalette(12, 12, 14, 3, 3, 4, 4, 4, 5, 36, 36, 40, 150, 150, 160, 245, 245, 245);
            if (palette.Equals("High Contrast", StringComparison.OrdinalIgnoreCase)) return new CadPalette(22, 22, 22, 8, 8, 8, 3, 3, 3, 80, 80, 80, 255, 210, 0, 255, 255, 255);
            if (palette.Equals("LSPD Blue", StringComparison.OrdinalIgnoreCase)) return new CadPalette(8, 32, 68, 5, 19, 40, 5, 16, 32, 22, 92, 170, 40, 145, 245, 225, 242, 255);
            if (palette.Equals("Sheriff Tan", StringComparison.OrdinalIgnoreCase)) return new CadPalette(48, 38, 24, 28, 22, 14, 24, 20, 14, 120, 90, 42, 218, 165, 84, 255, 230, 178);
            if (palette.Equals("State Police", StringComparison.OrdinalIgnoreCase)) return new CadPalette(22, 30, 54, 12, 16, 32, 10, 14, 26, 64, 88, 150, 155, 185, 255, 235, 240, 255);
            if (palette.Equals("Federal Dark", StringComparison.OrdinalIgnoreCase)) return new CadPalette(12, 16, 22, 8, 11, 16, 7, 10, 15, 55, 70, 86, 180, 180, 180, 245, 245, 245);
            if (palette.Equals("Ice Blue", StringComparison.OrdinalIgnoreCase)) return new CadPalette(12, 42, 62, 6, 25, 38, 8, 26, 40, 35, 115, 155, 95, 210, 255, 225, 250, 255);
            if (palette.Equals("Midnight", StringComparison.OrdinalIgnoreCase)) return new CadPalette(10, 18, 32, 5, 10, 20, 7, 15, 26, 30, 62, 98, 95, 125, 255, 215, 225, 255);
            if (palette.Equals("Slate", StringComparison.OrdinalIgnoreCase)) return new CadPalette(28, 38, 48, 16, 24, 32, 20, 30, 40, 55, 85, 110, 130, 175, 205, 225, 235, 245);
            return new CadPalette(13, 30, 46, 8, 21, 34, 7, 18, 30, 36, 78, 112, 190, 145, 35, 245, 225, 150);
        }

        /// <summary>
        /// Turns a stored palette name into the spelling GetCurrentPalette checks. A blank or null
        /// value becomes "Classic Navy", legacy names are aliased, and anything else is returned
        /// trimmed.
        /// </summary>
        private static string NormalizeCadPaletteName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Classic Navy";
            value = value.Trim();
            if (value.Equals("Government Blue", StringComparison.OrdinalIgnoreCase)) return "Blue";
            if (value.Equals("Amber Tactical", StringComparison.OrdinalIgnoreCase)) return "Amber";
            if (value.Equals("Green Terminal", StringComparison.OrdinalIgnoreCase)) return "Green";
            if (value.Equals("Purple Night", StringComparison.OrdinalIgnoreCase)) return "Purple";
            // Both "DarkGreen" and "Dark Green" map to the "DGreen" key.
            if (value.Equals("DarkGreen", StringComparison.OrdinalIgnoreCase) || value.Equals("Dark Green", StringComparison.OrdinalIgnoreCase)) return "DGreen";
            return value;
        }

        /// <summary>
        /// Turns ALPR severity into a display color. Severity 3 or more is red, 2 orange, 1 yellow,
        /// and anything else, including blank statuses, green.
        /// </summary>
        private static Color GetAlprStatusColor(string status)
        {
            int severity = GetAlprSeverity(status);
            if (severity >= 3) return Color.FromArgb(255, 72, 72);
            if (severity == 2) return Color.FromArgb(238, 142, 38);
            if (severity == 1) return Color.FromArgb(255, 226, 112);
            return Color.FromArgb(96, 225, 110);
        }

        /// <summary>
        /// Rates a status by keyword after lowercasing, from 3 (most serious) down to 0. The
        /// highest tier is checked first, so "stolen, expired registration" scores 3, not 1.
        /// </summary>
        private static int GetAlprSeverity(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return 0;
            string value = status.ToLowerInvariant();
            if (value.IndexOf("stolen") >= 0 || value.IndexOf("wanted") >= 0 || value.IndexOf("warrant") >= 0) return 3;
            if (value.IndexOf("bolo") >= 0 || value.IndexOf("be on lookout") >= 0 || value.IndexOf("officer safety") >= 0) return 2;
            if (value.IndexOf("expired") >= 0 || value.IndexOf("insurance") >= 0 || value.IndexOf("registration") >= 0 || value.IndexOf("uninsured") >= 0 || value.IndexOf("suspended") >= 0 || value.IndexOf("revoked") >= 0 || value.IndexOf("invalid") >= 0) return 1;
            return 0;
        }

        /// <summary>
        /// Returns at most three non-null recent ALPR hits. It returns an empty list when the
        /// context or data store is missing, and stops early if the lookup throws.
        /// </summary>
        private List<Data.AlprHitRecord> GetCadAlprAlerts()
        {
            var alerts = new List<Data.AlprHitRecord>();
            if (_context == null || _context.DataStore == null)
            {
                return alerts;
            }

            try
            {
                // The list is capped at three both here and in the loop, so skipped null entries
                // are not made up for from further results.
                List<Data.AlprHitRecord> recent = _context.DataStore.GetRecentAlprHits(Game.GameTime, 3);
                for (int i = 0; i < recent.Count && alerts.Count < 3; i++)
                {
                    Data.AlprHitRecord hit = recent[i];
                    if (hit == null) continue;
                    alerts.Add(hit);
                }
            }
            catch
            {
            }

            return alerts;
        }

        /// <summary>
        /// Cards are stacked 130 pixels apart per index, starting at 258.
        /// </summary>
        private void GetAlertCardBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            SetBounds(1292, 258 + index * 130, 322, 112, out left, out top, out width, out height);
        }

        /// <summary>
        /// Puts the close box in the top-right corner of the matching alert card. For a 322 by 112
        /// card it is 40 by 37, and it is never smaller than 34 by 30.
        /// </summary>
        private void GetAlertCloseBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            int cardLeft;
            int cardTop;
            int cardWidth;
            int cardHeight;
            GetAlertCardBoundsPixels(index, out cardLeft, out cardTop, out cardWidth, out cardHeight);
            width = Math.Max(34, cardWidth / 8);
            height = Math.Max(30, cardHeight / 3);
            // The box is aligned with the card's right edge and top edge, so it always stays
            // inside the card horizontally.
            left = cardLeft + cardWidth - width;
            top = cardTop;
        }
    }
}
