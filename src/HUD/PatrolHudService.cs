/*
 * Builds and draws a patrol HUD and a speed limit sign on each call of Process, and runs a
 * placement editor for whichever of them is being moved. Process reads the player, vehicle,
 * street, cross street, zone and speed, and turns them into label/value rows. If an editor is
 * open, it changes the live settings before anything is drawn. The HUD is drawn next, and then the
 * sign's state is passed to the canvas renderer. _placementMode and _signPlacement decide which
 * editor is active. Begin* opens an editor and CancelPlacement closes it. When the editor reports
 * it is done, it closes itself and saves the whole config through ConfigManager.
 */
using System;
using System.Collections.Generic;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Config;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.HUD
{
    /// <summary>
    /// The patrol HUD (street and cross street, zone, compass, travel direction, game time,
    /// vehicle, agency profile, status) drawn at HudX/HudY, and the speed limit sign drawn through
    /// PatrolHudCanvasRenderer. Each has a placement editor: drag, wheel resizes, arrow keys nudge,
    /// Enter/Backspace/Esc saves to Config.ini.
    /// </summary>
    public sealed class PatrolHudService
    {
        /// <summary>
        /// All HUD and sign positions are clamped inside this 1920x1080 space.
        /// </summary>
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        /// <summary>
        /// This is the height of a detailed row before scaling. The box height is rows × 24 + 12,
        /// so three rows at 100% give 84.
        /// </summary>
        private const float RowHeight = 24f;
        private const float DetailedWidth = 380f;
        private const float CompactWidth = 900f;
        /// <summary>
        /// This is the sign size at 100% scale; at 150% it becomes 81 × 102.
        /// </summary>
        private const float SignBaseWidth = 54f;
        private const float SignBaseHeight = 68f;

        private readonly PatrolSuiteContext _context;
        private readonly SpeedLimitProvider _speedLimits = new SpeedLimitProvider();
        private readonly PatrolHudCanvasRenderer _signRenderer = new PatrolHudCanvasRenderer();

        /// <summary>
        /// True while an editor is open; _signPlacement then selects the sign editor rather than
        /// the HUD editor.
        /// </summary>
        private bool _placementMode;
        private bool _signPlacement;
        private readonly PlacementEditorInput _placementInput = new PlacementEditorInput();

        public PatrolHudService(PatrolSuiteContext context)
        {
            _context = context;
        }

        private PatrolHudSection Settings
        {
            get { return _context.Config.PatrolHud; }
        }

        public bool IsPlacementMode
        {
            get { return _placementMode; }
        }

        public void BeginPlacement()
        {
            StartPlacement(false, "Move patrol HUD");
        }

        public void BeginSpeedLimitSignPlacement()
        {
            StartPlacement(true, "Move speed limit sign");
        }

        /// <summary>Ends an editor without saving and takes the sign off until the next Process.</summary>
        public void CancelPlacement()
        {
            _placementMode = false;
            _placementInput.Reset();
            _signRenderer.Update(null);
        }

        public void Process()
        {
            Ped player = Game.LocalPlayer != null ? Game.LocalPlayer.Character : null;
            // With no player, the sign is hidden and both the HUD and any open editor wait for a
            // later call.
            if (!SafeEntity.Exists(player))
            {
                _signRenderer.Update(null);
                return;
            }

            Vehicle vehicle = player.IsInAnyVehicle(false) ? player.CurrentVehicle : null;
            Vector3 position = player.Position;
            string street = World.GetStreetName(position);
            string crossStreet = GetCrossStreet(position, street);
            string zone = GetZoneName(position);
            // The false argument gives the non-metric figure, labelled MPH in the VEHICLE row, so
            // it can be compared with LimitMph. On foot the speed is 0.
            float speedMph = SafeEntity.Exists(vehicle) ? AlprController.ConvertSpeed(vehicle.Speed, false) : 0f;

            List<string[]> rows = BuildRows(player, vehicle, street, crossStreet, zone);
            if (_placementMode)
            {
                // The editor runs before drawing so that this call's move or resize shows at once.
                // It needs the row count because the detailed height depends on it.
                HandlePlacementEditor(rows.Count);
            }

            DrawHud(rows);
            UpdateSign(vehicle, street, crossStreet, zone, speedMph);
        }

        private void StartPlacement(bool sign, string title)
        {
            _placementMode = true;
            _signPlacement = sign;
            _placementInput.Reset();
            Game.DisplaySubtitle(title + ": drag it, mouse wheel resizes, arrow keys nudge, Enter/Backspace/Esc saves.", 4200);
        }

        /// <summary>Label and value of each shown item, in the order the Show* switches list them.</summary>
        private List<string[]> BuildRows(Ped player, Vehicle vehicle, string street, string crossStreet, string zone)
        {
            List<string[]> rows = new List<string[]>();
            if (Settings.ShowStreet && !string.IsNullOrWhiteSpace(street))
                rows.Add(new[] { "STREET", string.IsNullOrWhiteSpace(crossStreet) ? street : street + " / " + crossStreet });
            if (Settings.ShowZone && !string.IsNullOrWhiteSpace(zone))
                rows.Add(new[] { "ZONE", zone });

            // Heading and travel direction come from the vehicle when the player is in one, and
            // from the player otherwise.
            Entity mover = SafeEntity.Exists(vehicle) ? (Entity)vehicle : player;
            string heading = Settings.ShowCompass ? CompassText(mover.Heading) : string.Empty;
            // Compass and travel direction share one HEADING row, for example "NE 045
            // Northbound". The row is dropped when both switches are off.
            if (Settings.ShowTravelDirection)
                heading = (heading.Length > 0 ? heading + "  " : string.Empty) + TravelDirectionText(mover);
            if (heading.Length > 0)
                rows.Add(new[] { "HEADING", heading });

            if (Settings.ShowTime)
                rows.Add(new[] { "TIME", CAD.CadController.GetGameClockText() });
            if (Settings.ShowVehicleInfo && SafeEntity.Exists(vehicle))
                rows.Add(new[] { "VEHICLE", RoadWatchController.SafeVehicleName(vehicle) + "  " + RoadWatchController.SafePlate(vehicle) + "  " + (int)Math.Round(AlprController.ConvertSpeed(vehicle.Speed, Settings.RadarUseMetric)) + (Settings.RadarUseMetric ? " KPH" : " MPH") });
            if (Settings.ShowAgencyProfile)
                rows.Add(new[] { "UNIT", _context.Config.PatrolLinkCad.OfficerCallsign + "  " + _context.Config.PatrolLinkCad.OfficerDepartment });
            if (Settings.ShowStatus)
                rows.Add(new[] { "STATUS", Functions.IsPlayerPerformingPullover() ? "TRAFFIC STOP" : SafeEntity.Exists(vehicle) ? "ON PATROL" : "ON FOOT" });
            return rows;
        }

        /// <summary>The game's heading turns counter-clockwise from north; the compass turns clockwise.</summary>
        private static string CompassText(float heading)
        {
            // Heading 90 gives 360 − 90 = 270, shown as W 270, and heading 0 gives 000. The second
            // modulo keeps the result in 0–359, for example heading 400 → −40 → 320, and a rounded
            // 360 → 0.
            int bearing = ((int)Math.Round(360f - heading) % 360 + 360) % 360;
            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Each point covers 45°: bearing 338 gives 7.51, which rounds to 8, and 8 % 8 = 0
            // gives N.
            return points[(int)Math.Round(bearing / 45.0) % 8] + " " + bearing.ToString("000");
        }

        /// <summary>From the way the vehicle or player moves, or faces when standing still.</summary>
        private static string TravelDirectionText(Entity mover)
        {
            Vector3 velocity = mover.Velocity;
            // Atan2(−X, Y) turns the velocity into the game's counter-clockwise heading so the
            // same bearing formula applies. A velocity along +X gives −90, then bearing 90, then
            // "Eastbound". At a speed of 1 or less the facing heading is used.
            float heading = velocity.Length() > 1f ? (float)(Math.Atan2(-velocity.X, velocity.Y) * 180.0 / Math.PI) : mover.Heading;
            int bearing = ((int)Math.Round(360f - heading) % 360 + 360) % 360;
            string[] directions = { "Northbound", "Eastbound", "Southbound", "Westbound" };
            return directions[(int)Math.Round(bearing / 90.0) % 4];
        }

        private static string GetCrossStreet(Vector3 position, string street)
        {
            try
            {
                uint streetHash;
                uint crossingHash;
                NativeFunction.Natives.GET_STREET_NAME_AT_COORD(position.X, position.Y, position.Z, out streetHash, out crossingHash);
                // A zero crossing hash means there is no cross street.
                if (crossingHash == 0) return string.Empty;
                string crossing = NativeFunction.Natives.GET_STREET_NAME_FROM_HASH_KEY<string>(crossingHash);
                // A crossing with the same name as the street, compared without case, is not shown
                // twice.
                return string.Equals(crossing, street, StringComparison.OrdinalIgnoreCase) ? string.Empty : crossing;
            }
            catch
            {
                // Any native failure leaves the STREET row with the street name alone.
                return string.Empty;
            }
        }

        private static string GetZoneName(Vector3 position)
        {
            try
            {
                string code = NativeFunction.Natives.GET_NAME_OF_ZONE<string>(position.X, position.Y, position.Z);
                if (string.IsNullOrWhiteSpace(code)) return string.Empty;
                string label = NativeFunction.Natives.GET_LABEL_TEXT<string>(code);
                // A blank label, or the literal "NULL", falls back to the raw zone code.
                return string.IsNullOrWhiteSpace(label) || label == "NULL" ? code : label;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void UpdateSign(Vehicle vehicle, string street, string crossStreet, string zone, float speedMph)
        {
            bool placingSign = _placementMode && _signPlacement;
            // While the sign editor is open, the sign shows even on foot or when switched off, so
            // it can still be placed.
            if (!placingSign && (!Settings.ShowSpeedLimitSign || !SafeEntity.Exists(vehicle)))
            {
                _signRenderer.Update(null);
                return;
            }

            SpeedLimitProvider.SpeedLimitResult limit = _speedLimits.Resolve(street, crossStreet, zone, Settings.HudUseSpeedLimitFile,
                Settings.SpeedLimitUrbanDefaultMph, Settings.SpeedLimitCountyDefaultMph, Settings.SpeedLimitFreewayDefaultMph);
            _signRenderer.Update(new PatrolHudCanvasState
            {
                Visible = true,
                X = Settings.SpeedLimitSignX,
                Y = Settings.SpeedLimitSignY,
                Scale = Settings.SpeedLimitSignScale,
                LimitMph = limit.LimitMph,
                OverLimit = speedMph > limit.LimitMph + Settings.SpeedLimitWarningOverMph,
                OverLimitOutline = Settings.SpeedLimitSignOverLimitOutline
            });

            if (placingSign)
            {
                int left, top, width, height;
                // The outline uses the same centred bounds as the editor, so it frames exactly the
                // area being dragged.
                GetSignBounds(out left, out top, out width, out height);
                RoadWatchController.Border(left, top, width, height, 240, 200, 80, 230);
                RoadWatchController.Txt("SPEED LIMIT SIGN " + Settings.SpeedLimitSignScale + "%", left, top - 26, 0.26f, 240, 215, 130, false);
            }
        }

        private static void GetPalette(string name, out int r, out int g, out int b)
        {
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "green": r = 110; g = 225; b = 130; break;
                case "amber": r = 255; g = 190; b = 70; break;
                case "red": r = 255; g = 95; b = 90; break;
                case "white": r = 235; g = 240; b = 245; break;
                // An empty or unknown palette name falls back to blue.
                default: r = 90; g = 170; b = 255; break;
            }
        }

        private bool IsCompactLayout()
        {
            return string.Equals(Settings.HudLayout, "Compact", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Detailed: one labelled row per item. Compact: every value on one row.</summary>
        private void GetHudBounds(int rowCount, out int left, out int top, out int width, out int height)
        {
            float scale = RoadWatchController.Clamp(Settings.HudScale, 50, 150) / 100f;
            // A detailed box is at least two rows tall, so an empty HUD still has a box to drag in
            // the editor. A compact box is always one row.
            int rows = IsCompactLayout() ? 1 : Math.Max(2, rowCount);
            width = (int)((IsCompactLayout() ? CompactWidth : DetailedWidth) * scale);
            height = (int)((rows * RowHeight + 12f) * scale);
            // Math.Max keeps the upper clamp bound non-negative, so left and top stay inside the
            // screen.
            left = RoadWatchController.Clamp(Settings.HudX, 0, Math.Max(0, VirtualScreenWidth - width));
            top = RoadWatchController.Clamp(Settings.HudY, 0, Math.Max(0, VirtualScreenHeight - height));
        }

        private void GetSignBounds(out int left, out int top, out int width, out int height)
        {
            float scale = RoadWatchController.Clamp(Settings.SpeedLimitSignScale, 45, 180) / 100f;
            width = (int)(SignBaseWidth * scale);
            height = (int)(SignBaseHeight * scale);
            // X and Y are the sign's centre: at 100% with X 1800, left is 1800 − 27 = 1773.
            left = Settings.SpeedLimitSignX - width / 2;
            top = Settings.SpeedLimitSignY - height / 2;
        }

        private void DrawHud(List<string[]> rows)
        {
            bool placingHud = _placementMode && !_signPlacement;
            // With no rows, nothing is drawn unless the HUD editor is open.
            if (rows.Count == 0 && !placingHud) return;

            int left, top, width, height;
            GetHudBounds(rows.Count, out left, out top, out width, out height);
            float s = RoadWatchController.Clamp(Settings.HudScale, 50, 150) / 100f;
            int r, g, b;
            GetPalette(Settings.HudColorPalette, out r, out g, out b);

            RoadWatchController.Rect(left, top, width, height, 4, 10, 18, 170);
            if (placingHud)
            {
                RoadWatchController.Border(left, top, width, height, 240, 200, 80, 230);
                RoadWatchController.Txt("PATROL HUD " + RoadWatchController.Clamp(Settings.HudScale, 50, 150) + "%", left, top - 26, 0.26f, 240, 215, 130, false);
            }
            else
            {
                // The 3-unit accent bar in the palette colour is replaced by the yellow border
                // while editing.
                RoadWatchController.Rect(left, top, 3 * s, height, r, g, b, 220);
            }

            if (IsCompactLayout())
            {
                // The compact layout drops the labels and joins the values with "  |  ".
                List<string> values = rows.ConvertAll(row => row[1]);
                RoadWatchController.Txt(string.Join("  |  ", values.ToArray()), left + 12 * s, top + 8 * s, 0.30f * s, r, g, b, false);
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                // Row i sits at top + (6 + 24i) × scale. Labels use smaller text 3 units lower,
                // and values start 96 units in.
                float y = top + (6f + i * RowHeight) * s;
                RoadWatchController.Txt(rows[i][0], left + 12 * s, y + 3 * s, 0.22f * s, 150, 172, 195, false);
                RoadWatchController.Txt(rows[i][1], left + 96 * s, y, 0.30f * s, r, g, b, false);
            }
        }

        private void HandlePlacementEditor(int rowCount)
        {
            int left, top, width, height;
            if (_signPlacement) GetSignBounds(out left, out top, out width, out height);
            else GetHudBounds(rowCount, out left, out top, out width, out height);

            int dx, dy, resize;
            // Read receives the current on-screen bounds and returns the move deltas, the resize
            // step and whether to finish.
            bool done = _placementInput.Read(left, top, width, height, out dx, out dy, out resize);

            if (_signPlacement)
            {
                // The sign's X and Y are its centre; it stays whole on screen.
                Settings.SpeedLimitSignScale = RoadWatchController.Clamp(Settings.SpeedLimitSignScale + resize, 45, 180);
                // Bounds are recomputed after the resize so the centre is clamped against the new
                // size. At 180%, width 97 keeps X within 48–1872.
                GetSignBounds(out left, out top, out width, out height);
                Settings.SpeedLimitSignX = RoadWatchController.Clamp(Settings.SpeedLimitSignX + dx, width / 2, VirtualScreenWidth - width / 2);
                Settings.SpeedLimitSignY = RoadWatchController.Clamp(Settings.SpeedLimitSignY + dy, height / 2, VirtualScreenHeight - height / 2);
            }
            else
            {
                Settings.HudScale = RoadWatchController.Clamp(Settings.HudScale + resize, 50, 150);
                // The move starts from the clamped left and top rather than the stored values, so
                // an off-screen HudX snaps in first. The second GetHudBounds then clamps the
                // result at the new scale and stores it.
                Settings.HudX = left + dx;
                Settings.HudY = top + dy;
                GetHudBounds(rowCount, out left, out top, out width, out height);
                Settings.HudX = left;
                Settings.HudY = top;
            }

            if (done)
            {
                // Done closes the editor and saves the whole config. Without a ConfigManager, the
                // changes stay only in memory.
                _placementMode = false;
                if (_context.ConfigManager != null) _context.ConfigManager.Save(_context.Config);
                Game.DisplaySubtitle((_signPlacement ? "Speed limit sign" : "Patrol HUD") + " placement saved.", 1200);
            }
        }
    }
}
