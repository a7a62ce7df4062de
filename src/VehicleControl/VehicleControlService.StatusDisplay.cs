/*
 * Turns a vehicle's health, speed and control input into 0 to 100 dashboard status values, draws
 * the status tiles, gear strip and fuel bar, and forces a breakdown when engine or oil status gets
 * too low. Mouse position is mapped onto a 1920x1080 grid, using the foreground window's client
 * area first and the game's mouse state as a fallback. The status getters feed percentages to the
 * tile drawers, which colour them through GetHealthColor. IsDscActive keeps its last speed sample
 * in fields between calls, so it only gives a result from the second call on the same vehicle.
 * Fuel display position and scale are stored per orientation in the config.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        /// <summary>
        /// Tries the window-based reading first. Only if that fails does it use Game.GetMouseState,
        /// whose X and Y are returned without scaling. A null state or any exception gives false
        /// with both outputs left at 0.
        /// </summary>
        private bool TryGetMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            if (TryGetWindowMousePosition(out x, out y))
            {
                return true;
            }

            try
            {
                MouseState mouseState = Game.GetMouseState();
                if (mouseState == null)
                {
                    return false;
                }

                x = mouseState.X;
                y = mouseState.Y;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the cursor in screen coordinates, converts it to the foreground window's client
        /// coordinates, rejects points outside the client area and rescales the result to the
        /// 1920x1080 grid. Any failing Win32 call or exception returns false with the outputs at 0.
        /// </summary>
        private static bool TryGetWindowMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero)
                {
                    return false;
                }

                NativePoint point;
                if (!GetCursorPos(out point))
                {
                    return false;
                }

                if (!ScreenToClient(hwnd, ref point))
                {
                    return false;
                }

                NativeRect rect;
                if (!GetClientRect(hwnd, out rect))
                {
                    return false;
                }

                // The floor of 1 keeps the divisions below from dividing by zero when the client
                // area has no size.
                int clientWidth = Math.Max(1, rect.Right - rect.Left);
                int clientHeight = Math.Max(1, rect.Bottom - rect.Top);
                // The right and bottom edges count as inside, so a point exactly on them scales to
                // 1920 or 1080 and is then clamped.
                if (point.X < 0 || point.Y < 0 || point.X > clientWidth || point.Y > clientHeight)
                {
                    return false;
                }

                // Example: in a 1280x720 client area, point (640, 360) gives 640/1280*1920 = 960
                // and 360/720*1080 = 540.
                x = Clamp((int)Math.Round((point.X / (float)clientWidth) * 1920f), 0, 1919);
                y = Clamp((int)Math.Round((point.Y / (float)clientHeight) * 1080f), 0, 1079);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All four edges count as inside, so a box at left 0 with width 10 matches x from 0 to 10
        /// inclusive.
        /// </summary>
        private static bool IsPointInside(int x, int y, int left, int top, int width, int height)
        {
            return x >= left && x <= left + width && y >= top && y <= top + height;
        }

        /// <summary>
        /// Does nothing when the damage system is off in config, the vehicle is gone or its damage
        /// is ignored. Otherwise it breaks the vehicle down when engine or oil status is at or
        /// below 16%, or when ShouldForceVehicleBreakdown says so. Exceptions are swallowed.
        /// </summary>
        private void ApplyCriticalStatusFailures(Vehicle vehicle)
        {
            if (!_context.Config.VehicleControl.EnableVehicleDamageSystem || !SafeEntity.Exists(vehicle) || IsDamageIgnored(vehicle))
            {
                return;
            }

            try
            {
                // GetEngineStatusPercent returns 0 for a switched-off engine and would break down
                // every parked vehicle. For an engine that is off, the raw engine-health percent
                // and drive health are used instead. Example: engine off, EngineHealth 150 and
                // drive 80% give min(15, 80) = 15, which triggers a breakdown.
                float engine = vehicle.IsEngineOn ? GetEngineStatusPercent(vehicle) : Math.Min(Clamp((vehicle.EngineHealth / 1000f) * 100f, 0f, 100f), GetDriveHealthPercent(vehicle));
                float oil = GetOilStatusPercent(vehicle);

                // Oil example: engine 20%, tank 100%, body 100% gives 10 + 35 + 15 = 60, so no
                // breakdown; engine 0%, tank 0%, body 100% gives 15, so the vehicle breaks down.
                if (engine <= 16f || oil <= 16f || ShouldForceVehicleBreakdown(vehicle))
                {
                    BreakVehicleDown(vehicle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises engine health to at least 220, then disables the vehicle both through the RAGE
        /// properties and through natives, with engine torque set to zero. Only a vehicle already
        /// below 4 has its forward speed zeroed; faster vehicles keep their momentum.
        /// </summary>
        private static void BreakVehicleDown(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return;
            }

            try
            {
                if (vehicle.EngineHealth < 220f)
                {
                    vehicle.EngineHealth = 220f;
                }

                vehicle.IsDriveable = false;
                vehicle.IsEngineOn = false;

                NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, false, true, true);
                NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(vehicle, true);
                NativeFunction.Natives.SET_VEHICLE_ENGINE_TORQUE_MULTIPLIER(vehicle, 0f);

                if (vehicle.Speed < 4f)
                {
                    NativeFunction.Natives.SET_VEHICLE_FORWARD_SPEED(vehicle, 0f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads 100 only while cruise control is active and this is the same vehicle it was
        /// engaged on; any other case or an exception reads 0.
        /// </summary>
        private float GetCruiseStatusPercent(Vehicle vehicle)
        {
            try
            {
                return _cruiseControlActive && SafeEntity.Exists(vehicle) && SameVehicle(vehicle, _cruiseControlVehicle) ? 100f : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// The result is the lower of engine-health percent and drive-health percent. An exception
        /// reads as 100, so a failed read never pushes the value under the breakdown threshold.
        /// </summary>
        private static float GetEngineStatusPercent(Vehicle vehicle)
        {
            try
            {
                // An engine that is off reads as 0%. ApplyCriticalStatusFailures reads the health
                // directly for a switched-off engine instead.
                if (SafeEntity.Exists(vehicle) && !vehicle.IsEngineOn)
                {
                    return 0f;
                }

                // Example: EngineHealth 1000 gives 100, 500 gives 50, and any negative health
                // clamps to 0.
                float engine = Clamp((vehicle.EngineHealth / 1000f) * 100f, 0f, 100f);
                float drive = GetDriveHealthPercent(vehicle);
                return Math.Min(engine, drive);
            }
            catch
            {
                return 100f;
            }
        }

        /// <summary>
        /// A weighted blend: 50% engine health, 35% fuel-tank health, 15% body health, each first
        /// scaled from 0 to 1000 into 0 to 100. An exception reads as 100.
        /// </summary>
        private static float GetOilStatusPercent(Vehicle vehicle)
        {
            try
            {
                float engine = Clamp((vehicle.EngineHealth / 1000f) * 100f, 0f, 100f);
                float tank = Clamp((vehicle.FuelTankHealth / 1000f) * 100f, 0f, 100f);
                float body = Clamp((GetBodyHealth(vehicle) / 1000f) * 100f, 0f, 100f);
                return Clamp((engine * 0.50f) + (tank * 0.35f) + (body * 0.15f), 0f, 100f);
            }
            catch
            {
                return 100f;
            }
        }

        /// <summary>
        /// True only when the pulse option is enabled and the game time is still before the stored
        /// deadline. A deadline of 0 means no pulse, and each config level is null-checked first.
        /// </summary>
        private bool IsSeatbeltChimePulseActive()
        {
            return _context != null && _context.Config != null && _context.Config.VehicleControl != null && _context.Config.VehicleControl.SeatbeltChimePulseStatus && _seatbeltChimePulseUntil > 0 && Game.GameTime < _seatbeltChimePulseUntil;
        }

        private float GetSeatbeltStatusPercent()
        {
            return _seatbeltFastened ? 100f : 0f;
        }

        /// <summary>
        /// Inverted on purpose: an active intervention reads 0, which GetHealthColor renders red,
        /// and an idle state reads 100, which renders white.
        /// </summary>
        private float GetDscStatusPercent(Vehicle vehicle)
        {
            if (IsDscActive(vehicle))
            {
                return 0f;
            }

            return 100f;
        }

        /// <summary>
        /// Each call stores the current speed and time for the next call. On a new vehicle, or with
        /// no earlier sample, it only records the baseline and returns false. After that it reports
        /// true when the handbrake is held above speed 0.8, or when the brake is held above 0.8
        /// while deceleration exceeds 0.85 per second. Example: speed falling from 10 to 9.5 over
        /// 0.5 s gives decel 1.0, so a held brake counts.
        /// </summary>
        private bool IsDscActive(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                uint now = Game.GameTime;
                float speed = Math.Max(0f, vehicle.Speed);

                if (!SameVehicle(vehicle, _dscVehicle) || _lastDscSampleAt == 0U)
                {
                    _dscVehicle = vehicle;
                    _lastDscSpeed = speed;
                    _lastDscSampleAt = now;
                    return false;
                }

                // The 0.05 s floor keeps two calls within the same game time from dividing by
                // zero.
                float seconds = Math.Max(0.05f, (now - _lastDscSampleAt) / 1000f);
                float decel = (_lastDscSpeed - speed) / seconds;

                _lastDscSpeed = speed;
                _lastDscSampleAt = now;

                bool brakePressed = Game.IsControlPressed(0, GameControl.VehicleBrake);
                bool handbrakePressed = Game.IsControlPressed(0, GameControl.VehicleHandbrake);
                try
                {
                    // An extra raw control check is OR-ed into the handbrake state. If it throws,
                    // the GameControl reading stands alone.
                    handbrakePressed = handbrakePressed || NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, 76);
                }
                catch
                {
                }

                if (handbrakePressed && speed > 0.8f)
                {
                    return true;
                }

                return brakePressed && speed > 0.8f && decel > 0.85f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as the full overload with pulse off.
        /// </summary>
        private static float DrawStatusTile(float x, float y, float width, float height, string label, float healthPercent, float gap, float scale)
        {
            return DrawStatusTile(x, y, width, height, label, healthPercent, gap, scale, false);
        }

        /// <summary>
        /// x is the tile's left edge and y its vertical centre. The tile is drawn as a background
        /// box, a health-coloured stripe across its lower half and the label above the centre.
        /// Pulse switches to a dark red background and a near-white label. The returned value is
        /// the next tile's left edge, so calls can be chained along a row.
        /// </summary>
        private static float DrawStatusTile(float x, float y, float width, float height, string label, float healthPercent, float gap, float scale, bool pulse)
        {
            Color healthColor = GetHealthColor(healthPercent);
            Color tileBackground = pulse
                ? Color.FromArgb(210, 92, 8, 8)
                : Color.FromArgb(178, 0, 0, 0);
            DrawRect(x + width / 2f, y, width, height, tileBackground);
            DrawRect(x + width / 2f, y + height / 2f - 0.0015f * scale, width, 0.0024f * scale, Color.FromArgb(pulse ? 225 : 170, healthColor.R, healthColor.G, healthColor.B));
            DrawTextCentered(x + width / 2f, y - 0.0102f * scale, label, 0.178f * scale, pulse
                ? Color.FromArgb(255, 255, 232, 232)
                : healthColor);

            return x + width + gap;
        }

        /// <summary>
        /// Same layout as DrawStatusTile, but the stripe and label use a fixed light grey instead
        /// of a health colour.
        /// </summary>
        private static float DrawNeutralStatusTile(float x, float y, float width, float height, string label, float gap, float scale)
        {
            Color stripeColor = Color.FromArgb(235, 235, 235, 235);
            DrawRect(x + width / 2f, y, width, height, Color.FromArgb(178, 0, 0, 0));
            DrawRect(x + width / 2f, y + height / 2f - 0.0015f * scale, width, 0.0024f * scale, Color.FromArgb(110, stripeColor.R, stripeColor.G, stripeColor.B));
            DrawTextCentered(x + width / 2f, y - 0.0102f * scale, label, 0.168f * scale, stripeColor);

            return x + width + gap;
        }

        /// <summary>
        /// Draws P, R, N, D and L spaced width/5.45 apart from a small inset. The letter matching
        /// activeMode, case-insensitively after trimming, is drawn green with an underline. A blank
        /// mode highlights N, and a mode that matches no letter highlights none.
        /// </summary>
        private static float DrawPrndlTile(float x, float y, float width, float height, string activeMode, float gap, float scale)
        {
            Color normalColor = Color.FromArgb(220, 230, 234, 238);
            Color activeColor = Color.FromArgb(245, 68, 225, 112);
            DrawRect(x + width / 2f, y, width, height, Color.FromArgb(178, 0, 0, 0));

            string letters = "PRNDL";
            string active = string.IsNullOrWhiteSpace(activeMode) ? "N" : activeMode.Trim().ToUpperInvariant();
            float inset = 0.0062f * scale;
            float step = width / 5.45f;

            for (int i = 0; i < letters.Length; i++)
            {
                string letter = letters[i].ToString();
                bool isActive = string.Equals(letter, active, StringComparison.OrdinalIgnoreCase);
                Color letterColor = isActive ? activeColor : normalColor;
                float letterCenter = x + inset + step * i;

                if (isActive)
                {
                    DrawRect(letterCenter + 0.0048f * scale, y + height / 2f - 0.0015f * scale, 0.0085f * scale, 0.0024f * scale, Color.FromArgb(205, activeColor.R, activeColor.G, activeColor.B));
                }

                DrawTextCentered(letterCenter + 0.0048f * scale, y - 0.0102f * scale, letter, 0.158f * scale, letterColor);
            }

            return x + width + gap;
        }

        /// <summary>
        /// x is the bar's left edge and y its vertical centre. The fill grows rightward from x.
        /// Example: 50% with width 0.1 gives a 0.05 fill centred at x + 0.025. Fills narrower than
        /// 0.001 are skipped, so an empty tank shows no sliver.
        /// </summary>
        private static void DrawFuelBarHorizontal(float x, float y, float width, float height, float fuelPercent, float scale)
        {
            float clampedPercent = Clamp(fuelPercent, 0f, 100f);
            Color fuelColor = GetFuelColor(clampedPercent);
            float fillWidth = width * (clampedPercent / 100f);
            float fillCenter = x + fillWidth / 2f;

            DrawRect(x + width / 2f, y, width, height, Color.FromArgb(175, 0, 0, 0));
            if (fillWidth > 0.001f)
            {
                DrawRect(fillCenter, y, fillWidth, height * 0.56f, Color.FromArgb(215, fuelColor.R, fuelColor.G, fuelColor.B));
            }

            DrawText(x + 0.002f * scale, y - 0.0105f * scale, "FUEL", 0.155f * scale, Color.FromArgb(230, 230, 230, 230));
            DrawText(x + width - 0.032f * scale, y - 0.0105f * scale, ((int)Math.Round(clampedPercent)) + "%", 0.155f * scale, Color.FromArgb(230, 230, 230, 230));
        }

        /// <summary>
        /// Here y is the bar's top edge and the fill grows upward from the bottom. Its centre is y
        /// + height - fillHeight/2, so at 100% it is centred at y + height/2.
        /// </summary>
        private static void DrawFuelBarVertical(float x, float y, float width, float height, float fuelPercent, float scale)
        {
            float clampedPercent = Clamp(fuelPercent, 0f, 100f);
            Color fuelColor = GetFuelColor(clampedPercent);
            float fillHeight = height * (clampedPercent / 100f);
            float fillCenter = y + height - fillHeight / 2f;

            DrawRect(x + width / 2f, y + height / 2f, width, height, Color.FromArgb(175, 0, 0, 0));
            if (fillHeight > 0.001f)
            {
                DrawRect(x + width / 2f, fillCenter, width * 0.54f, fillHeight, Color.FromArgb(215, fuelColor.R, fuelColor.G, fuelColor.B));
            }

            DrawTextCentered(x + width / 2f, y - 0.0160f * scale, "FUEL", 0.148f * scale, Color.FromArgb(230, 230, 230, 230));
            DrawTextCentered(x + width / 2f, y + height + 0.006f * scale, ((int)Math.Round(clampedPercent)) + "%", 0.148f * scale, Color.FromArgb(230, 230, 230, 230));
        }

        /// <summary>
        /// These getters read the vertical or horizontal config values, depending on
        /// IsVerticalFuelDisplay.
        /// </summary>
        private int GetFuelDisplayXForCurrentOrientation()
        {
            return IsVerticalFuelDisplay() ? _context.Config.VehicleControl.FuelVerticalDisplayX : _context.Config.VehicleControl.FuelHorizontalDisplayX;
        }

        private int GetFuelDisplayYForCurrentOrientation()
        {
            return IsVerticalFuelDisplay() ? _context.Config.VehicleControl.FuelVerticalDisplayY : _context.Config.VehicleControl.FuelHorizontalDisplayY;
        }

        private int GetFuelDisplayScaleForCurrentOrientation()
        {
            return IsVerticalFuelDisplay() ? _context.Config.VehicleControl.FuelVerticalDisplayScale : _context.Config.VehicleControl.FuelHorizontalDisplayScale;
        }

        /// <summary>
        /// Writes the orientation-specific values and also the shared FuelDisplayX/Y, so the shared
        /// fields always hold the most recently set position whatever the orientation.
        /// </summary>
        private void SetFuelDisplayPositionForCurrentOrientation(int x, int y)
        {
            if (IsVerticalFuelDisplay())
            {
                _context.Config.VehicleControl.FuelVerticalDisplayX = x;
                _context.Config.VehicleControl.FuelVerticalDisplayY = y;
            }
            else
            {
                _context.Config.VehicleControl.FuelHorizontalDisplayX = x;
                _context.Config.VehicleControl.FuelHorizontalDisplayY = y;
            }

            _context.Config.VehicleControl.FuelDisplayX = x;
            _context.Config.VehicleControl.FuelDisplayY = y;
        }

        private void SetFuelDisplayScaleForCurrentOrientation(int scale)
        {
            if (IsVerticalFuelDisplay())
            {
                _context.Config.VehicleControl.FuelVerticalDisplayScale = scale;
            }
            else
            {
                _context.Config.VehicleControl.FuelHorizontalDisplayScale = scale;
            }

            _context.Config.VehicleControl.FuelDisplayScale = scale;
        }

        /// <summary>
        /// Vertical only when the orientation string equals "Vertical", ignoring case. Any other
        /// value, or a null context or config, means horizontal.
        /// </summary>
        private bool IsVerticalFuelDisplay()
        {
            return _context != null && _context.Config != null && string.Equals(_context.Config.VehicleControl.FuelDisplayOrientation, "Vertical", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns P when the vehicle is gone or its engine is off, R when reversing, N below speed
        /// 0.65 and D otherwise. It never returns L. A failed engine check falls through to the
        /// later tests, and a failed speed read gives N.
        /// </summary>
        private static string GetPrndlMode(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return "P";
            }

            try
            {
                if (!vehicle.IsEngineOn)
                {
                    return "P";
                }
            }
            catch
            {
            }

            if (IsVehicleReversingForPrndl(vehicle))
            {
                return "R";
            }

            try
            {
                if (vehicle.Speed < 0.65f)
                {
                    return "N";
                }
            }
            catch
            {
                return "N";
            }

            return "D";
        }

        /// <summary>
        /// Uses the vehicle-relative velocity, where a Y value below -0.35 means backward motion. A
        /// nearly stopped vehicle (speed under 0.75) with the brake held also counts as reversing.
        /// Example: speed 0.5 with the brake held gives R; without the brake, GetPrndlMode gives N.
        /// </summary>
        private static bool IsVehicleReversingForPrndl(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
            {
                return false;
            }

            try
            {
                Vector3 velocity = NativeFunction.Natives.GET_ENTITY_SPEED_VECTOR<Vector3>(vehicle, true);
                if (velocity.Y < -0.35f)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (vehicle.Speed < 0.75f && Game.IsControlPressed(0, GameControl.VehicleBrake))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Trims the plate and cuts it to at most 8 characters. A null, blank or unreadable plate
        /// shows "PLATE".
        /// </summary>
        private static string GetPlateLabel(Vehicle vehicle)
        {
            try
            {
                string plate = (vehicle.LicensePlate ?? "PLATE").Trim();
                if (plate.Length == 0)
                {
                    return "PLATE";
                }

                if (plate.Length > 8)
                {
                    plate = plate.Substring(0, 8);
                }

                return plate;
            }
            catch
            {
                return "PLATE";
            }
        }

        /// <summary>
        /// A failed native call reads as 1000, which is full health in the oil formula.
        /// </summary>
        private static float GetBodyHealth(Vehicle vehicle)
        {
            try
            {
                return NativeFunction.Natives.GET_VEHICLE_BODY_HEALTH<float>(vehicle);
            }
            catch
            {
                return 1000f;
            }
        }

        /// <summary>
        /// Treats 65 as a full tank. Example: FuelLevel 32.5 gives 50%, and levels above 65 clamp
        /// to 100. An exception reads as 100.
        /// </summary>
        private static float GetFuelPercent(Vehicle vehicle)
        {
            try
            {
                return Clamp((vehicle.FuelLevel / 65f) * 100f, 0f, 100f);
            }
            catch
            {
                return 100f;
            }
        }

        /// <summary>
        /// Two ranges meet at orange at 50%. From 100 down to 50, t = (100 - p)/50 runs from 0 to 1
        /// between white and orange. Below 50, t = p/50 runs from 0 at red to 1 at orange. Example:
        /// 75 and 25 both give t = 0.5 in their own range.
        /// </summary>
        private static Color GetHealthColor(float healthPercent)
        {
            float p = Clamp(healthPercent, 0f, 100f);
            Color white = Color.FromArgb(235, 235, 235, 235);
            Color orange = Color.FromArgb(255, 255, 145, 0);
            Color red = Color.FromArgb(245, 225, 35, 35);

            if (p >= 50f)
            {
                float t = (100f - p) / 50f;
                return BlendColor(white, orange, t);
            }

            return BlendColor(red, orange, p / 50f);
        }

        /// <summary>
        /// Fuel uses the same white-orange-red scale as health.
        /// </summary>
        private static Color GetFuelColor(float fuelPercent)
        {
            return GetHealthColor(fuelPercent);
        }
    }
}
