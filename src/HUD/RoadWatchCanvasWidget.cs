/*
 * Draws the RoadWatch HUD, which has a plate reader, an ALPR read list and a traffic radar, onto a
 * fixed 1920x1080 virtual canvas. Each frame Draw reads the current RoadWatchCanvasState and picks
 * one of three layouts: the classic three-panel window, one combined custom unit, or three custom
 * displays that are placed and scaled separately. Every shape and text call works in virtual
 * coordinates, and ToScreen, ToScreenPoint and Text map them onto the parent's bounds. Image
 * assets are PNG files under the runtime images folder and are loaded once into a shared static
 * cache. When an asset is missing, drawing falls back to plain filled and stroked rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rage;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;
using PatrolSuite.Core;
using Graphics = Rage.Graphics;
using ISpatial = RawCanvasUI.Interfaces.ISpatial;

namespace PatrolSuite.HUD
{
    /// <summary>
    /// Full-canvas widget that holds no drawing state of its own apart from State. It redraws
    /// entirely from whatever State object is assigned when each Draw call runs.
    /// </summary>
    public sealed class RoadWatchCanvasWidget : BaseWidget
    {
        /// <summary>
        /// Virtual canvas size. All layout numbers in this class are in these units, and ToScreen
        /// stretches them to the parent's real bounds.
        /// </summary>
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;
        private const string UiFont = "Arial";
        /// <summary>
        /// Unscaled size of the classic three-panel window. At scale 1 it is 1360x700 virtual
        /// pixels.
        /// </summary>
        private const float BasePanelWidth = 1360f;
        private const float BasePanelHeight = 700f;
        /// <summary>
        /// Unscaled size of the custom radar face in virtual pixels. In the combined custom layout,
        /// the plate and ALPR boxes above it split this same width.
        /// </summary>
        private const float CustomRadarBaseWidth = 1130f;
        private const float CustomRadarBaseHeight = 363f;
        /// <summary>
        /// Pixel size of the radar artwork that the readout and indicator offsets were measured
        /// against. The two RadarModelScale constants equal base size divided by asset size
        /// (1130/715 and 363/230).
        /// </summary>
        private const float CustomRadarAssetWidth = 715f;
        private const float CustomRadarAssetHeight = 230f;
        /// <summary>
        /// Height of the plate and ALPR boxes, the vertical gap below them, and the horizontal gap
        /// between them in the combined custom layout, all before scaling.
        /// </summary>
        private const float CustomTopBaseHeight = 170f;
        private const float CustomTopBaseGap = 16f;
        private const float CustomTopBoxBaseGap = 20f;
        /// <summary>
        /// Number of digit positions in each seven-segment style readout. Longer values keep only
        /// their last three characters.
        /// </summary>
        private const int CustomReadoutColumns = 3;
        /// <summary>
        /// Turns an offset in the 715x230 radar artwork into virtual canvas units before the
        /// per-display scale s is applied. For example, relX 80 lands at 80 * 1.5804 ≈ 126.4 at s =
        /// 1.
        /// </summary>
        private const float RadarModelScaleX = 1.5804195f;
        private const float RadarModelScaleY = 1.5782609f;

        /// <summary>
        /// The widget always spans the whole virtual canvas. Where each display sits comes from the
        /// state coordinates, not from the widget size.
        /// </summary>
        public RoadWatchCanvasWidget()
        {
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        /// <summary>
        /// Drawing is skipped while this is null. It is read once per Draw call into a local, so
        /// every helper in one frame sees the same object.
        /// </summary>
        public RoadWatchCanvasState State { get; set; }

        public override void Draw(Graphics g)
        {
            var state = State;
            if (state == null || !state.Visible) return;

            // Scale arrives as a percentage and is clamped to 0.25–1.50. For example, 80 gives
            // 0.8, 10 gives 0.25 and 200 gives 1.5.
            float scale = Math.Max(0.25f, Math.Min(1.50f, state.Scale / 100f));
            float x = state.X;
            float y = state.Y;

            // The custom and Prowler styles return here. The classic window below is drawn only
            // for any other DisplayStyle value.
            if (IsCustomStyle(state))
            {
                if (state.SeparateDisplays)
                {
                    DrawSeparateRoadWatchDisplays(g, state);
                }
                else
                {
                    DrawCustomRoadWatch(g, x, y, scale, state);
                }
                return;
            }

            // Everything in the classic window is positioned as a base offset times scale from (x,
            // y). Resizing therefore keeps the top-left corner fixed.
            float width = BasePanelWidth * scale;
            float height = BasePanelHeight * scale;
            Fill(g, x, y, width, height, Color.FromArgb(226, 3, 8, 15));
            Stroke(g, R(x, y, width, height), Color.FromArgb(200, 30, 104, 170), 2f);
            Fill(g, x, y, width, 68f * scale, Color.FromArgb(240, 5, 16, 28));
            Fill(g, x, y + 68f * scale, width, 2f * scale, Color.FromArgb(210, 38, 115, 190));
            Text(g, "Road", x + 36f * scale, y + 18f * scale, 25f * scale, Color.FromArgb(245, 245, 250, 255), false);
            Text(g, "Watch", x + 116f * scale, y + 18f * scale, 25f * scale, Color.FromArgb(245, 65, 155, 255), false);
            Text(g, "PATROL SUITE", x + 222f * scale, y + 30f * scale, 12f * scale, Color.FromArgb(220, 150, 172, 195), false);
            Text(g, Safe(state.SystemStatus, "SYSTEM STANDBY"), x + width - 190f * scale, y + 26f * scale, 12f * scale, Color.FromArgb(220, 130, 220, 120), false);
            DrawTabs(g, x, y, width, scale, state);

            // The three panel columns start at 28, 414 and 1005, with widths 360, 565 and 327 at
            // scale 1. They end at 388, 979 and 1332, which leaves a 28-unit right margin in the
            // 1360-wide window. They run from 94 down to 656, just above the footer text at 664.
            float panelY = y + 94f * scale;
            float radarX = x + 28f * scale;
            float radarW = 360f * scale;
            float plateX = x + 414f * scale;
            float plateW = 565f * scale;
            float alprX = x + 1005f * scale;
            float alprW = 327f * scale;
            float panelH = 562f * scale;

            DrawRadarPanel(g, radarX, panelY, radarW, panelH, scale, state);
            DrawPlateReaderPanel(g, plateX, panelY, plateW, panelH, scale, state);
            DrawAlprPanel(g, alprX, panelY, alprW, panelH, scale, state);

            Text(g, "PATROL SUITE  |  ROADWATCH", x + 32f * scale, y + height - 36f * scale, 12f * scale, Color.FromArgb(220, 150, 172, 195), false);
            Text(g, Safe(state.StatusLine, "RoadWatch standby"), x + 410f * scale, y + height - 36f * scale, 12f * scale, Color.FromArgb(225, 180, 205, 225), false);
            // In placement mode, a hint line and a drawn cursor are shown. Without cursor input,
            // the cursor sits at the centre of the header strip, where the window is dragged.
            if (state.PlacementMode)
            {
                Text(g, "MOVE MODE: drag header / wheel resize / Enter, Backspace, or Esc saves", x + width - 520f * scale, y + height - 36f * scale, 11f * scale, Color.FromArgb(230, 240, 215, 130), false);
                DrawSoftwareCursor(g, state.CursorVisible ? state.CursorX : (int)(x + width / 2f), state.CursorVisible ? state.CursorY : (int)(y + 34f * scale));
            }
        }

        /// <summary>
        /// An empty or whitespace DisplayStyle falls back to "Custom", so the custom layout is the
        /// default. Matching ignores case and surrounding spaces, so " prowler " also counts.
        /// </summary>
        private static bool IsCustomStyle(RoadWatchCanvasState state)
        {
            if (state == null) return false;
            string style = Safe(state.DisplayStyle, "Custom").Trim();
            return string.Equals(style, "Custom", StringComparison.OrdinalIgnoreCase)
                || string.Equals(style, "Prowler", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each display has its own percent scale, clamped like the main scale, and its own
        /// position. Hiding a display only skips its content; the placement frames below are still
        /// drawn for all three displays so hidden ones can be found and moved.
        /// </summary>
        private void DrawSeparateRoadWatchDisplays(Graphics g, RoadWatchCanvasState state)
        {
            float radarScale = Math.Max(0.25f, Math.Min(1.50f, state.RadarScale / 100f));
            float plateScale = Math.Max(0.25f, Math.Min(1.50f, state.PlateReaderScale / 100f));
            float alprScale = Math.Max(0.25f, Math.Min(1.50f, state.AlprScale / 100f));
            // The plate and ALPR boxes use a fixed 530-unit base width here. In the combined
            // layout their width is derived from the radar width instead.
            float plateW = 530f * plateScale;
            float topH = CustomTopBaseHeight * plateScale;
            float alprW = 530f * alprScale;
            float alprH = CustomTopBaseHeight * alprScale;
            float radarW = CustomRadarBaseWidth * radarScale;
            float radarH = CustomRadarBaseHeight * radarScale;

            if (state.ShowPlateReaderDisplay)
                DrawCustomPlateSlot(g, state.PlateReaderX, state.PlateReaderY, plateW, topH, plateScale, state);

            if (state.ShowAlprDisplay)
                DrawCustomAlprSlot(g, state.AlprX, state.AlprY, alprW, alprH, alprScale, state);

            if (state.ShowRadarDisplay)
                DrawCustomRadarFace(g, state.RadarX, state.RadarY, radarScale, state);

            if (state.PlacementMode)
            {
                DrawPlacementTargetFrame(g, state.PlateReaderX, state.PlateReaderY, plateW, topH, "PLATE READER", state.PlacementTarget, plateScale);
                DrawPlacementTargetFrame(g, state.AlprX, state.AlprY, alprW, alprH, "ALPR", state.PlacementTarget, alprScale);
                DrawPlacementTargetFrame(g, state.RadarX, state.RadarY, radarW, radarH, "RADAR", state.PlacementTarget, radarScale);
                // This hint uses fixed virtual coordinates and size, so it stays in the same place
                // whatever the display scales are.
                Text(g, "MOVE ROADWATCH: TAB cycles display / drag selected / wheel or PageUp/PageDown size / Home reset / Enter saves", 450f, 1015f, 13f, Color.FromArgb(235, 240, 215, 130), false);
                // With no cursor input, the cursor is placed at the horizontal centre of the radar
                // face, 24 scaled units below its top.
                DrawSoftwareCursor(g, state.CursorVisible ? state.CursorX : (int)(state.RadarX + (radarW / 2f)), state.CursorVisible ? state.CursorY : (int)(state.RadarY + (24f * radarScale)));
            }
        }

        /// <summary>
        /// Highlights the display whose label matches PlacementTarget, ignoring case, so "radar"
        /// selects "RADAR". The frame sits 6*s outside the display, and a 170x22 label tab sits
        /// just above it. Only the border thickness (3 or 1) stays unscaled.
        /// </summary>
        private void DrawPlacementTargetFrame(Graphics g, float x, float y, float w, float h, string label, string activeTarget, float s)
        {
            bool active = string.Equals(label, Safe(activeTarget, string.Empty), StringComparison.OrdinalIgnoreCase);
            var stroke = active ? Color.FromArgb(235, 245, 210, 95) : Color.FromArgb(95, 130, 145, 160);
            Stroke(g, R(x - 6f * s, y - 6f * s, w + 12f * s, h + 12f * s), stroke, active ? 3f : 1f);
            Fill(g, x, y - 26f * s, 170f * s, 22f * s, active ? Color.FromArgb(215, 75, 58, 14) : Color.FromArgb(160, 8, 15, 25));
            Text(g, active ? "MOVING " + label : label, x + 8f * s, y - 22f * s, 9f * s, active ? Color.FromArgb(250, 255, 235, 150) : Color.FromArgb(190, 190, 205, 220), false);
        }

        /// <summary>
        /// Draws the radar unit at (x, radarY) with scale s. It uses the frame image or a dark
        /// fallback box, then three three-digit readouts and the indicators, all placed by their
        /// offsets in the radar artwork.
        /// </summary>
        private void DrawCustomRadarFace(Graphics g, float x, float radarY, float s, RoadWatchCanvasState state)
        {
            float w = CustomRadarBaseWidth * s;
            float h = CustomRadarBaseHeight * s;
            if (!DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom"), "frame", x, radarY, w, h))
            {
                Fill(g, x, radarY, w, h, Color.FromArgb(235, 12, 12, 12));
                Stroke(g, R(x, radarY, w, h), Color.FromArgb(200, 90, 90, 90), 2f);
            }

            // powered means the unit is enabled and switched on; every indicator requires it. xmit
            // additionally requires transmitting, and only then is a target speed shown.
            bool powered = state.RadarEnabled && state.RadarPowered;
            bool xmit = powered && state.RadarTransmitting;
            // The readout columns are the target speed (orange), the lock window (red) and the
            // patrol window (green), at artwork x 80, 290 and 500. Only the target window is
            // blanked when the unit is not transmitting.
            DrawCustomReadout(g, x, radarY, 80, 82, xmit ? CustomSpeedText(state.TargetSpeed) : string.Empty, "orange", s);
            DrawCustomReadout(g, x, radarY, 290, 82, CustomLockText(state), "red", s);
            DrawCustomReadout(g, x, radarY, 500, 82, CustomPatrolText(state), "green", s);

            DrawCustomIndicator(g, x, radarY, "xmit", 69, 179, 35, 12, xmit, s);
            DrawCustomIndicator(g, x, radarY, "front", 125, 179, 45, 12, powered && state.RadarFrontAntenna, s);
            DrawCustomIndicator(g, x, radarY, "rear", 184, 179, 36, 12, powered && !state.RadarFrontAntenna, s);
            DrawCustomIndicator(g, x, radarY, "AUTO", 278, 179, 38, 11, powered && state.RadarAutoLock, s);
            DrawCustomIndicator(g, x, radarY, "same", 330, 179, 39, 12, powered && state.RadarSameMode, s);
            DrawCustomIndicator(g, x, radarY, "lock", 393, 179, 37, 12, powered && state.RadarLocked, s);
            DrawCustomIndicator(g, x, radarY, "fast", 338, 38, 36, 12, powered && (state.RadarFastTarget || state.RadarFastLocked), s);
            // A target arrow appears only when something is left after blank placeholders such as
            // "--" are removed. Which arrow lights depends on whether the radar mode counts as
            // approaching.
            bool hasTarget = xmit && !string.IsNullOrWhiteSpace(CustomSpeedText(state.TargetSpeed));
            bool closing = IsApproachMode(state);
            DrawCustomIndicator(g, x, radarY, "target_up", 228, 71, 18, 24, hasTarget && !closing, s);
            DrawCustomIndicator(g, x, radarY, "target_down", 228, 114, 18, 24, hasTarget && closing, s);
            // Lock arrows do not check powered or xmit, so they follow RadarLocked even while the
            // unit is off.
            DrawCustomIndicator(g, x, radarY, "lock_up", 438, 71, 18, 24, state.RadarLocked && !closing, s);
            DrawCustomIndicator(g, x, radarY, "lock_down", 438, 114, 18, 24, state.RadarLocked && closing, s);
        }

        /// <summary>
        /// Stacks the plate and ALPR boxes side by side above the radar face. At s = 1, each box is
        /// (1130 - 20) / 2 = 555 wide and 170 tall. The radar starts 186 below y, and the whole
        /// unit is 549 tall.
        /// </summary>
        private void DrawCustomRoadWatch(Graphics g, float x, float y, float s, RoadWatchCanvasState state)
        {
            float radarW = CustomRadarBaseWidth * s;
            float radarH = CustomRadarBaseHeight * s;
            float topH = CustomTopBaseHeight * s;
            float topGap = CustomTopBaseGap * s;
            float centerGap = CustomTopBoxBaseGap * s;
            float topBoxW = (radarW - centerGap) / 2f;
            float radarY = y + topH + topGap;
            float totalH = topH + topGap + radarH;
            DrawCustomPlateSlot(g, x, y, topBoxW, topH, s, state);
            DrawCustomAlprSlot(g, x + topBoxW + centerGap, y, topBoxW, topH, s, state);

            if (!DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom"), "frame", x, radarY, radarW, radarH))
            {
                Fill(g, x, radarY, radarW, radarH, Color.FromArgb(235, 12, 12, 12));
                Stroke(g, R(x, radarY, radarW, radarH), Color.FromArgb(200, 90, 90, 90), 2f);
            }

            // Same readout and indicator rules as DrawCustomRadarFace, drawn here at the radar
            // position inside the combined layout.
            bool powered = state.RadarEnabled && state.RadarPowered;
            bool xmit = powered && state.RadarTransmitting;
            DrawCustomReadout(g, x, radarY, 80, 82, xmit ? CustomSpeedText(state.TargetSpeed) : string.Empty, "orange", s);
            DrawCustomReadout(g, x, radarY, 290, 82, CustomLockText(state), "red", s);
            DrawCustomReadout(g, x, radarY, 500, 82, CustomPatrolText(state), "green", s);

            DrawCustomIndicator(g, x, radarY, "xmit", 69, 179, 35, 12, xmit, s);
            DrawCustomIndicator(g, x, radarY, "front", 125, 179, 45, 12, powered && state.RadarFrontAntenna, s);
            DrawCustomIndicator(g, x, radarY, "rear", 184, 179, 36, 12, powered && !state.RadarFrontAntenna, s);
            DrawCustomIndicator(g, x, radarY, "AUTO", 278, 179, 38, 11, powered && state.RadarAutoLock, s);
            DrawCustomIndicator(g, x, radarY, "same", 330, 179, 39, 12, powered && state.RadarSameMode, s);
            DrawCustomIndicator(g, x, radarY, "lock", 393, 179, 37, 12, powered && state.RadarLocked, s);
            DrawCustomIndicator(g, x, radarY, "fast", 338, 38, 36, 12, powered && (state.RadarFastTarget || state.RadarFastLocked), s);
            bool hasTarget = xmit && !string.IsNullOrWhiteSpace(CustomSpeedText(state.TargetSpeed));
            bool closing = IsApproachMode(state);
            DrawCustomIndicator(g, x, radarY, "target_up", 228, 71, 18, 24, hasTarget && !closing, s);
            DrawCustomIndicator(g, x, radarY, "target_down", 228, 114, 18, 24, hasTarget && closing, s);
            DrawCustomIndicator(g, x, radarY, "lock_up", 438, 71, 18, 24, state.RadarLocked && !closing, s);
            DrawCustomIndicator(g, x, radarY, "lock_down", 438, 114, 18, 24, state.RadarLocked && closing, s);

            if (state.PlacementMode)
            {
                // The hint sits 14 scaled units below the bottom of the whole unit, which is y +
                // totalH.
                Text(g, "MOVE ROADWATCH", x, y + totalH + 14f * s, 12f * s, Color.FromArgb(235, 240, 215, 130), false);
                DrawSoftwareCursor(g, state.CursorVisible ? state.CursorX : (int)(x + radarW / 2f), state.CursorVisible ? state.CursorY : (int)(y + 20f * s));
            }
        }

        /// <summary>
        /// Fits a plate with a 2:1 aspect into the box, keeping 34*s of vertical and 74*s of
        /// horizontal margin. At s = 1 with a 555x170 box, the plate is 272x136 at (x+141.5, y+17).
        /// The frame image adds 22/18 padding, giving 316x172 starting at (x+119.5, y-1).
        /// </summary>
        private void DrawCustomPlateSlot(Graphics g, float x, float y, float w, float h, float s, RoadWatchCanvasState state)
        {
            DrawCustomPlatePocketBox(g, x, y, w, h, s);
            float plateH = h - 34f * s;
            float plateW = w - 74f * s;
            float plateCH = Math.Min(plateH, plateW / 2f);
            float plateCW = plateCH * 2f;
            float plateX = x + (w - plateCW) / 2f;
            float plateY = y + (h - plateCH) / 2f;
            float padX = 22f * s;
            float padY = 18f * s;
            float imageX = plateX - padX;
            float imageY = plateY - padY;
            float imageW = plateCW + padX * 2f;
            float imageH = plateCH + padY * 2f;
            if (!DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom"), "plate_frame", imageX, imageY, imageW, imageH))
            {
                Fill(g, imageX, imageY, imageW, imageH, Color.FromArgb(230, 2, 5, 9));
                Stroke(g, R(imageX, imageY, imageW, imageH), Color.FromArgb(178, 80, 94, 110), 2f);
                Stroke(g, R(imageX + 7f * s, imageY + 7f * s, imageW - 14f * s, imageH - 14f * s), Color.FromArgb(105, 130, 145, 160), 1f);
                Fill(g, imageX + 13f * s, imageY + imageH - 15f * s, imageW - 26f * s, 2f * s, Color.FromArgb(95, 30, 92, 150));
            }
            // Status LED in the top-right corner of the plate frame: green while the reader is
            // active, grey otherwise.
            var led = state.PlateReaderActive ? Color.FromArgb(235, 90, 235, 110) : Color.FromArgb(160, 80, 90, 105);
            Fill(g, imageX + imageW - 22f * s, imageY + 11f * s, 7f * s, 7f * s, led);
            // An empty plate becomes "NO READ". DrawRenderedPlate then keeps only letters and
            // digits, so this appears as NOREAD.
            DrawRenderedPlate(g, plateX, plateY, plateCW, plateCH, Safe(state.PlateText, "NO READ"), state.PlateStyle);
        }

        private void DrawCustomPlatePocketBox(Graphics g, float x, float y, float w, float h, float s)
        {
        }

        /// <summary>
        /// Shows only the newest read, which is RecentReads[0]. A missing read or missing flag
        /// counts as "Clear". A read is treated as a hit only while ALPR is both enabled and active
        /// and the flag is anything other than Clear.
        /// </summary>
        private void DrawCustomAlprSlot(Graphics g, float x, float y, float w, float h, float s, RoadWatchCanvasState state)
        {
            DrawCustomTopBox(g, x, y, w, h, s);
            bool active = state.AlprEnabled && state.AlprActive;
            var read = state.RecentReads != null && state.RecentReads.Count > 0 ? state.RecentReads[0] : null;
            var flag = read == null ? "Clear" : Safe(read.Flag, "Clear");
            bool flagged = active && !flag.Equals("Clear", StringComparison.OrdinalIgnoreCase);
            // Colour priority: muted when inactive, then red for a hit, then green for a clear
            // read or while scanning.
            var status = !active ? Muted() : flagged ? Color.FromArgb(245, 245, 70, 70) : Color.FromArgb(245, 92, 235, 104);

            Text(g, "ALPR", x + 18f * s, y + 13f * s, 12f * s, Color.FromArgb(242, 225, 234, 242), false);
            Text(g, active ? "ONLINE" : "OFF", x + w - 82f * s, y + 14f * s, 8.5f * s, status, false);

            float panelX = x + 18f * s;
            float panelY = y + 39f * s;
            float panelW = w - 36f * s;

            // Three states share the 58-unit badge and the line below it: off or disabled,
            // scanning with no reads yet, or the latest plate with its flag.
            if (!active)
            {
                DrawCustomAlprBadge(g, panelX, panelY, panelW, 58f * s, "OFF", Muted(), s);
                Text(g, state.AlprEnabled ? "ALPR standby" : "ALPR disabled", x + 20f * s, y + 108f * s, 9.5f * s, Muted(), false);
            }
            else if (read == null)
            {
                DrawCustomAlprBadge(g, panelX, panelY, panelW, 58f * s, "SCANNING", Color.FromArgb(245, 92, 235, 104), s);
                Text(g, "Waiting for reads", x + 20f * s, y + 108f * s, 9.5f * s, Dim(), false);
            }
            else
            {
                DrawCustomAlprBadge(g, panelX, panelY, panelW, 58f * s, flagged ? "ALPR HIT" : "CLEAR", status, s);
                string plateText = Safe(read.Plate, "UNKNOWN");
                // A hit shows its flag text upper-cased. A clear read shows "NO FLAGS" instead of
                // the word Clear.
                string flagText = flagged ? Safe(flag, "HIT").ToUpperInvariant() : "NO FLAGS";
                Text(g, plateText, x + 22f * s, y + 105f * s, 13f * s, Color.FromArgb(245, 245, 248, 252), false);
                Text(g, flagText, x + w - 24f * s, y + 106f * s, 10f * s, status, true);
            }
        }

        private void DrawCustomTopBox(Graphics g, float x, float y, float w, float h, float s)
        {
        }

        /// <summary>
        /// Dark badge whose border and inner accent line reuse the RGB of the status colour, with
        /// their own alpha. The label is centred horizontally at w/2.
        /// </summary>
        private void DrawCustomAlprBadge(Graphics g, float x, float y, float w, float h, string label, Color color, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(218, 3, 7, 11));
            Stroke(g, R(x, y, w, h), Color.FromArgb(235, color.R, color.G, color.B), 2f);
            Fill(g, x + 4f * s, y + 4f * s, w - 8f * s, 2f * s, Color.FromArgb(190, color.R, color.G, color.B));
            Text(g, Safe(label, "ALPR"), x + w / 2f, y + 14f * s, 18f * s, color, true);
        }

        /// <summary>
        /// Right-aligns text into three digit cells by left-padding with spaces and keeping the
        /// last three characters. "45" becomes " 45", so cell 0 is left blank, and "1234" becomes
        /// "234". Each remaining character is drawn as its own image named after the character,
        /// from the digits folder for that colour. Nothing is drawn for a character whose image is
        /// missing.
        /// </summary>
        private void DrawCustomReadout(Graphics g, float baseX, float baseY, int relX, int relY, string text, string color, float s)
        {
            string value = Safe(text, string.Empty).PadLeft(CustomReadoutColumns);
            if (value.Length > CustomReadoutColumns) value = value.Substring(value.Length - CustomReadoutColumns, CustomReadoutColumns);
            float colStep = 44f;
            float digitW = 31f;
            float digitH = 50f;
            for (int i = 0; i < CustomReadoutColumns; i++)
            {
                char ch = value[i];
                if (ch == ' ') continue;
                string digit = ch.ToString();
                // Cell i starts at relX + 44*i in artwork units. Cells are 31x50 in the artwork
                // and are scaled to the canvas by the RadarModelScale constants and s.
                DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom", "digits", color), digit, baseX + (relX + (i * colStep)) * RadarModelScaleX * s, baseY + (float)relY * RadarModelScaleY * s, digitW * RadarModelScaleX * s, digitH * RadarModelScaleY * s);
            }
        }

        /// <summary>
        /// Assets that map to a text label (xmit, front, rear, auto, same, lock, fast) are always
        /// drawn as text, dim when inactive. Any other asset, such as the target and lock arrows,
        /// is an image drawn only while visible.
        /// </summary>
        private void DrawCustomIndicator(Graphics g, float baseX, float baseY, string asset, int relX, int relY, int relW, int relH, bool visible, float s)
        {
            string label = CustomIndicatorLabel(asset);
            if (!string.IsNullOrEmpty(label))
            {
                DrawCustomIndicatorText(g, baseX, baseY, label, relX, relY, relW, relH, visible, s);
                return;
            }

            if (!visible) return;
            DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom", "indicators"), asset, baseX + (float)relX * RadarModelScaleX * s, baseY + (float)relY * RadarModelScaleY * s, relW * RadarModelScaleX * s, relH * RadarModelScaleY * s);
        }

        private void DrawCustomIndicatorText(Graphics g, float baseX, float baseY, string label, int relX, int relY, int relW, int relH, bool active, float s)
        {
            Color color = active ? Color.FromArgb(245, 255, 70, 34) : Color.FromArgb(120, 120, 48, 38);
            // Active colours differ per label: REAR lights green and FAST a stronger red, while
            // FRONT and the rest keep the default orange-red. Inactive labels share one dim
            // colour.
            if (label == "REAR" && active) color = Color.FromArgb(245, 40, 205, 108);
            if (label == "FRONT" && active) color = Color.FromArgb(245, 255, 70, 34);
            if (label == "FAST" && active) color = Color.FromArgb(245, 255, 36, 36);
            // Text is centred on the middle of the artwork slot, relX + relW/2, and raised 1.5
            // artwork units above the slot's top.
            float cx = baseX + ((float)relX + relW / 2f) * RadarModelScaleX * s;
            float cy = baseY + ((float)relY - 1.5f) * RadarModelScaleY * s;
            Text(g, label, cx, cy, 8.2f * RadarModelScaleX * s, color, true);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so the "AUTO" asset name also maps.
        /// Unknown names return null, which sends DrawCustomIndicator down the image path.
        /// </summary>
        private static string CustomIndicatorLabel(string asset)
        {
            if (string.IsNullOrWhiteSpace(asset)) return null;
            string key = asset.Trim().ToLowerInvariant();
            if (key == "xmit") return "XMIT";
            if (key == "front") return "FRONT";
            if (key == "rear") return "REAR";
            if (key == "auto") return "AUTO";
            if (key == "same") return "SAME";
            if (key == "lock") return "LOCK";
            if (key == "fast") return "FAST";
            return null;
        }

        /// <summary>
        /// Blank input and the placeholders "--" and "---" give an empty string, which leaves the
        /// readout dark. Longer values keep their last three characters, so "1055" shows "055".
        /// </summary>
        private static string CustomSpeedText(string speed)
        {
            string value = Safe(speed, string.Empty).Trim();
            if (value == "--" || value == "---") return string.Empty;
            if (value.Length > CustomReadoutColumns) value = value.Substring(value.Length - CustomReadoutColumns, CustomReadoutColumns);
            return value;
        }

        /// <summary>
        /// Red window: blank when there is no state or the radar is off, "HLD" while powered but
        /// not transmitting, and the lock speed only when locked. Unlike the target window, this
        /// check ignores RadarEnabled.
        /// </summary>
        private static string CustomLockText(RoadWatchCanvasState state)
        {
            if (state == null || !state.RadarPowered) return string.Empty;
            if (!state.RadarTransmitting) return "HLD";
            if (state.RadarLocked) return CustomSpeedText(state.LockSpeed);
            return string.Empty;
        }

        /// <summary>
        /// Green window: blank when off, "[]" on standby, and a fixed short code for the AWAY, STA
        /// and CLOSE modes. Any other mode, including the default "MOV", shows the patrol speed.
        /// </summary>
        private static string CustomPatrolText(RoadWatchCanvasState state)
        {
            if (state == null || !state.RadarPowered) return string.Empty;
            if (!state.RadarTransmitting) return "[]";
            string mode = Safe(state.RadarMode, "MOV").ToUpperInvariant();
            if (mode == "AWAY") return "5A";
            if (mode == "STA") return "5_";
            if (mode == "CLOSE") return "5[";
            return CustomSpeedText(state.PatrolSpeed);
        }

        /// <summary>
        /// Approaching means the mode is CLOSE or contains "OPP" anywhere, for example "OPP
        /// MOVING". AWAY, an empty mode and "Moving" all count as not approaching.
        /// </summary>
        private static bool IsApproachMode(RoadWatchCanvasState state)
        {
            string mode = Safe(state == null ? null : state.RadarMode, string.Empty).ToUpperInvariant();
            if (mode == "CLOSE") return true;
            if (mode == "AWAY") return false;
            if (mode.IndexOf("OPP", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Arrow-shaped pointer built from a vertical bar, a top bar and four shrinking diagonal
        /// steps, with a thin dark outline. Its sizes are in virtual units and do not follow any
        /// display scale.
        /// </summary>
        private void DrawSoftwareCursor(Graphics g, float x, float y)
        {
            Fill(g, x, y, 3f, 24f, Color.FromArgb(250, 255, 255, 255));
            Fill(g, x, y, 18f, 3f, Color.FromArgb(250, 255, 255, 255));
            Fill(g, x + 3f, y + 3f, 3f, 18f, Color.FromArgb(235, 255, 255, 255));
            Fill(g, x + 6f, y + 6f, 3f, 14f, Color.FromArgb(220, 255, 255, 255));
            Fill(g, x + 9f, y + 9f, 3f, 10f, Color.FromArgb(205, 255, 255, 255));
            Fill(g, x + 12f, y + 12f, 3f, 7f, Color.FromArgb(190, 255, 255, 255));
            Stroke(g, R(x - 1f, y - 1f, 18f, 24f), Color.FromArgb(180, 0, 0, 0), 1f);
        }

        /// <summary>
        /// Copies the parent's bounds and does nothing while there is no parent. The drawing
        /// helpers read Parent bounds directly for every call as well.
        /// </summary>
        public override void UpdateBounds()
        {
            if (Parent == null) return;
            Bounds = (Parent as ISpatial).Bounds;
        }

        #region Drawing

        /// <summary>
        /// The three tabs start at header offsets 455, 611 and 743, and the first is 28 units wider
        /// for its longer label. The RADAR tab lights on RadarPowered alone, while the ALPR tab
        /// needs both enabled and active.
        /// </summary>
        private void DrawTabs(Graphics g, float x, float y, float w, float s, RoadWatchCanvasState state)
        {
            float tabY = y + 18f * s;
            float tabW = 120f * s;
            float tabStartX = x + 455f * s;
            DrawTab(g, "PLATE READER", tabStartX, tabY, tabW + 28f * s, s, state.PlateReaderActive);
            DrawTab(g, "ALPR", tabStartX + 156f * s, tabY, tabW, s, state.AlprEnabled && state.AlprActive);
            DrawTab(g, "RADAR", tabStartX + 288f * s, tabY, tabW, s, state.RadarPowered);
        }

        /// <summary>
        /// The fill, edge and label colours switch between a bright blue set when on and a dark
        /// grey-blue set when off.
        /// </summary>
        private void DrawTab(Graphics g, string label, float x, float y, float w, float s, bool on)
        {
            Fill(g, x, y, w, 42f * s, Color.FromArgb(224, on ? 12 : 8, on ? 54 : 22, on ? 104 : 36));
            Stroke(g, R(x, y, w, 42f * s), Color.FromArgb(190, on ? 36 : 42, on ? 130 : 72, on ? 215 : 92), 1f);
            Text(g, label, x + w / 2f, y + 10f * s, 13f * s, Color.FromArgb(235, on ? 230 : 125, on ? 242 : 145, on ? 255 : 160), true);
        }

        /// <summary>
        /// Fills the radar column from the top with three switch rows, an XMIT/AUTO pair and a LOCK
        /// row. Each row is 48 tall with a 7 gap, so at s = 1 they start at 58, 113, 168, 223 and
        /// 278. Below them come a divider and the patrol and target speeds in the bottom 118 units.
        /// </summary>
        private void DrawRadarPanel(Graphics g, float x, float y, float w, float h, float s, RoadWatchCanvasState st)
        {
            Panel(g, x, y, w, h, "RADAR", st.RadarEnabled ? st.RadarPowered ? "ONLINE" : "POWER OFF" : "DISABLED", s);

            float bx = x + 16f * s;
            float bw = w - 32f * s;
            float top = y + 58f * s;
            float rowH = 48f * s;
            float gap = 7f * s;
            bool powered = st.RadarEnabled && st.RadarPowered;
            bool frontActive = powered && st.RadarFrontAntenna;
            bool rearActive = powered && !st.RadarFrontAntenna;
            // Lane and lock are taken from text here rather than flags. Lane is "same" unless
            // RadarMode contains "Opp", and a blank mode defaults to Moving. The lock is on when
            // RadarStatus contains "LOCK", in any case.
            bool sameLane = Safe(st.RadarMode, "Moving").IndexOf("Opp", StringComparison.OrdinalIgnoreCase) < 0;
            bool sameActive = powered && sameLane;
            bool oppActive = powered && !sameLane;
            bool lockedActive = powered && (Safe(st.RadarStatus, "").IndexOf("LOCK", StringComparison.OrdinalIgnoreCase) >= 0);

            DrawModeSwitchRow(g, bx, top, bw, rowH, "ANTENNA", "FRONT", "REAR", frontActive, rearActive, powered, s);
            top += rowH + gap;
            DrawModeSwitchRow(g, bx, top, bw, rowH, "LANE", "SAME", "OPP", sameActive, oppActive, powered, s);
            top += rowH + gap;
            DrawModeSwitchRow(g, bx, top, bw, rowH, "TARGET", "CLOSE", "AWAY", powered && st.RadarClosingMode, powered && !st.RadarClosingMode, powered, s);
            top += rowH + gap;
            float blockGap = 8f * s;
            float half = (bw - blockGap) / 2f;
            DrawStatusBlock(g, bx, top, half, rowH, "XMIT", st.RadarTransmitting ? "ON" : "OFF", powered && st.RadarTransmitting, powered, s);
            DrawStatusBlock(g, bx + half + blockGap, top, half, rowH, "AUTO", st.RadarAutoLock ? "ON" : "OFF", powered && st.RadarAutoLock, powered, s);
            top += rowH + gap;
            DrawStatusBlock(g, bx, top, bw, rowH, "LOCK", lockedActive ? "LOCKED" : powered ? "SEARCH" : "OFF", lockedActive, powered, s);

            SubLine(g, x + 18f * s, y + h - 134f * s, w - 36f * s, s);
            float readoutY = y + h - 118f * s;
            // The two speed blocks take one third of the width, minus margins, each. The remaining
            // right-hand part holds the mini sweep, 68 units square at s = 1.
            float readoutW = (w - 82f * s) / 3f;
            DrawSpeedBlock(g, x + 18f * s, readoutY, readoutW, 96f * s, "PATROL", Safe(st.PatrolSpeed, "--"), Safe(st.RadarSpeedUnit, "MPH"), Color.FromArgb(245, 90, 225, 100), s);
            DrawSpeedBlock(g, x + 30f * s + readoutW, readoutY, readoutW, 96f * s, "TARGET", Safe(st.TargetSpeed, "--"), Safe(st.RadarSpeedUnit, "MPH"), Color.FromArgb(245, 245, 82, 82), s);
            DrawMiniRadarSweep(g, x + w - 86f * s, readoutY + (16f * s), 68f * s, powered && st.RadarTransmitting, s);
        }

        /// <summary>
        /// The label column takes the smaller of 92*s and 36% of the row width, and the two buttons
        /// share the rest. At s = 1 in the 360-wide radar panel (row 328), that gives a 92 label
        /// and 106-wide buttons with a 6 gap.
        /// </summary>
        private void DrawModeSwitchRow(Graphics g, float x, float y, float w, float h, string label, string left, string right, bool leftActive, bool rightActive, bool enabled, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(150, 4, 12, 22));
            Stroke(g, R(x, y, w, h), Color.FromArgb(115, 30, 80, 125), 1f);
            float labelW = Math.Min(92f * s, w * 0.36f);
            Text(g, label.ToUpperInvariant(), x + 8f * s, y + 14f * s, RadarLabelFont(s), enabled ? Color.FromArgb(240, 230, 238, 248) : Dim(), false);

            float gap = 6f * s;
            float controlX = x + labelW + 8f * s;
            float controlW = w - labelW - 18f * s;
            float buttonW = (controlW - gap) / 2f;
            DrawRadarButton(g, controlX, y + 6f * s, buttonW, h - 12f * s, left, leftActive, enabled, s);
            DrawRadarButton(g, controlX + buttonW + gap, y + 6f * s, buttonW, h - 12f * s, right, rightActive, enabled, s);
        }

        /// <summary>
        /// Label on the left, with the value button from 72*s onward. When disabled, the label uses
        /// Dim with its alpha replaced by 150.
        /// </summary>
        private void DrawStatusBlock(Graphics g, float x, float y, float w, float h, string label, string value, bool active, bool enabled, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(150, 4, 12, 22));
            Stroke(g, R(x, y, w, h), Color.FromArgb(115, 30, 80, 125), 1f);
            Text(g, label.ToUpperInvariant(), x + 8f * s, y + 7f * s, RadarTinyFont(s), enabled ? Dim() : Color.FromArgb(150, Dim()), false);
            DrawRadarButton(g, x + 72f * s, y + 6f * s, w - 80f * s, h - 12f * s, value, active, enabled, s);
        }

        /// <summary>
        /// Colour priority: disabled grey, then active green, then red for an inactive button
        /// labelled OFF, then neutral. An OFF value therefore shows red only while the unit is
        /// powered.
        /// </summary>
        private void DrawRadarButton(Graphics g, float x, float y, float w, float h, string label, bool active, bool enabled, float s)
        {
            bool offLabel = Safe(label, "").Equals("OFF", StringComparison.OrdinalIgnoreCase);
            Color fill;
            Color edge;
            Color text;
            if (!enabled)
            {
                fill = Color.FromArgb(210, 18, 22, 28);
                edge = Color.FromArgb(120, 70, 82, 96);
                text = Color.FromArgb(175, 155, 170, 188);
            }
            else if (active)
            {
                fill = Color.FromArgb(238, 24, 125, 42);
                edge = Color.FromArgb(235, 100, 235, 110);
                text = Color.FromArgb(252, 240, 255, 242);
            }
            else if (offLabel)
            {
                fill = Color.FromArgb(226, 130, 38, 34);
                edge = Color.FromArgb(220, 230, 90, 86);
                text = Color.FromArgb(245, 255, 235, 232);
            }
            else
            {
                fill = Color.FromArgb(218, 30, 34, 42);
                edge = Color.FromArgb(145, 92, 105, 122);
                text = Color.FromArgb(225, 218, 225, 236);
            }
            Fill(g, x, y, w, h, fill);
            Stroke(g, R(x, y, w, h), edge, 1f);
            // The text sits at least 1.5 units below the top edge, so it does not touch the border
            // at small scales.
            Text(g, Safe(label, "--").ToUpperInvariant(), x + w / 2f, y + Math.Max(4f * s, 1.5f), RadarValueFont(s), text, true);
        }

        /// <summary>
        /// The value font never goes below 13 units, so the speed stays readable at the 0.25
        /// minimum scale, where 23*s would be under 6.
        /// </summary>
        private void DrawSpeedBlock(Graphics g, float x, float y, float w, float h, string label, string value, string unit, Color valueColor, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(118, 5, 16, 28));
            Stroke(g, R(x, y, w, h), Color.FromArgb(90, 42, 88, 130), 1f);
            Text(g, label, x + w / 2f, y + 8f * s, RadarTinyFont(s), Dim(), true);
            Text(g, value, x + w / 2f, y + 30f * s, Math.Max(23f * s, 13f), valueColor, true);
            Text(g, unit, x + w / 2f, y + 70f * s, RadarTinyFont(s), Muted(), true);
        }

        /// <summary>
        /// Scaled font sizes with fixed minimums. For example, at s = 0.25 the label font is max(6,
        /// 3.25) = 6.
        /// </summary>
        private static float RadarLabelFont(float s)
        {
            return Math.Max(6f, 13f * s);
        }

        private static float RadarTinyFont(float s)
        {
            return Math.Max(5.5f, 10.5f * s);
        }

        private static float RadarValueFont(float s)
        {
            return Math.Max(7f, 17f * s);
        }

        /// <summary>
        /// Three nested squares at 100%, 64% and 32% of size, plus a 7% centre dot. The inner
        /// squares reuse the state colour with their alpha replaced.
        /// </summary>
        private void DrawMiniRadarSweep(Graphics g, float x, float y, float size, bool active, float s)
        {
            var color = active ? Color.FromArgb(210, 70, 220, 95) : Color.FromArgb(110, 90, 105, 120);
            Stroke(g, R(x, y, size, size), color, 1f);
            Stroke(g, R(x + size * 0.18f, y + size * 0.18f, size * 0.64f, size * 0.64f), Color.FromArgb(160, color), 1f);
            Stroke(g, R(x + size * 0.34f, y + size * 0.34f, size * 0.32f, size * 0.32f), Color.FromArgb(190, color), 1f);
            Fill(g, x + size * 0.48f, y + size * 0.48f, size * 0.07f, size * 0.07f, active ? Color.FromArgb(240, 120, 245, 120) : Color.FromArgb(160, 125, 135, 145));
        }

        /// <summary>
        /// The plate is inset 50 on each side and is 215 tall, so it spans 465x215 in the 565-wide
        /// panel at s = 1. The source text and two fixed help lines follow below it.
        /// </summary>
        private void DrawPlateReaderPanel(Graphics g, float x, float y, float w, float h, float s, RoadWatchCanvasState st)
        {
            Panel(g, x, y, w, h, "PLATE READER", st.PlateReaderActive ? "ACTIVE" : "STANDBY", s);
            float plateX = x + 50f * s;
            float plateY = y + 118f * s;
            float plateW = w - 100f * s;
            float plateH = 215f * s;
            DrawRenderedPlate(g, plateX, plateY, plateW, plateH, Safe(st.PlateText, "NO READ"), st.PlateStyle);
            Text(g, "PLATE SOURCE", x + 36f * s, y + 360f * s, 11f * s, Dim(), false);
            Text(g, Safe(st.PlateSource, "Waiting for plate target"), x + 36f * s, y + 388f * s, 13f * s, Color.FromArgb(235, 220, 235, 245), false);
            SubLine(g, x + 30f * s, y + 456f * s, w - 60f * s, s);
            Text(g, "RoadWatch only shows plate/camera context. Detailed records stay in CompuPro.", x + 36f * s, y + 482f * s, 10f * s, Color.FromArgb(225, 190, 212, 230), false);
            Text(g, "Radar locks update the plate reader without toggling ALPR.", x + 36f * s, y + 510f * s, 10f * s, Color.FromArgb(225, 130, 210, 140), false);
        }

        /// <summary>
        /// Inactive and empty states each show two lines and return early. Otherwise, up to six
        /// reads are listed every 72 units starting at 78. At s = 1 the sixth row ends at 498,
        /// inside the 562-tall panel.
        /// </summary>
        private void DrawAlprPanel(Graphics g, float x, float y, float w, float h, float s, RoadWatchCanvasState st)
        {
            bool active = st.AlprEnabled && st.AlprActive;
            Panel(g, x, y, w, h, "ALPR", active ? "RECENT READS" : (st.AlprEnabled ? "OFF" : "DISABLED"), s);
            if (!active)
            {
                Text(g, st.AlprEnabled ? "ALPR offline" : "ALPR disabled", x + 26f * s, y + 92f * s, 13f * s, Muted(), false);
                Text(g, "Use the ALPR keybind to toggle ALPR reads.", x + 26f * s, y + 122f * s, 10f * s, Dim(), false);
                return;
            }
            if (st.RecentReads == null || st.RecentReads.Count == 0)
            {
                Text(g, "No plate reads yet", x + 26f * s, y + 92f * s, 13f * s, Muted(), false);
                Text(g, "RoadWatch will fill this as plates are read.", x + 26f * s, y + 122f * s, 10f * s, Dim(), false);
                return;
            }
            float rowY = y + 78f * s;
            for (int i = 0; i < st.RecentReads.Count && i < 6; i++)
            {
                var r = st.RecentReads[i];
                // The selected read gets a lighter blue fill and border. A missing age, camera or
                // flag gets the placeholder text.
                Fill(g, x + 18f * s, rowY, w - 36f * s, 60f * s, Color.FromArgb(210, r.Selected ? 10 : 7, r.Selected ? 36 : 20, r.Selected ? 72 : 36));
                Stroke(g, R(x + 18f * s, rowY, w - 36f * s, 60f * s), Color.FromArgb(185, r.Selected ? 40 : 32, r.Selected ? 125 : 82, r.Selected ? 205 : 110), 1f);
                Text(g, Safe(r.Plate, "UNKNOWN"), x + 34f * s, rowY + 9f * s, 17f * s, Color.White, false);
                Text(g, Safe(r.Age, "0 sec ago") + " / " + Safe(r.Camera, "Camera"), x + 34f * s, rowY + 38f * s, 9f * s, Color.FromArgb(215, 155, 176, 198), false);
                Flag(g, x + w - 100f * s, rowY + 18f * s, Safe(r.Flag, "Clear"), s);
                rowY += 72f * s;
            }
        }

        /// <summary>
        /// Draws the plate background image for the style, or a light box as fallback. It then lays
        /// out up to eight upper-cased letters and digits, dropping spaces and punctuation, as
        /// per-character images. If nothing is left, NOREAD is shown.
        /// </summary>
        private void DrawRenderedPlate(Graphics g, float x, float y, float w, float h, string plate, int style)
        {
            string baseAsset = PlateBaseAsset(style);
            if (!DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom", "plates"), baseAsset, x, y, w, h))
            {
                Fill(g, x, y, w, h, Color.FromArgb(245, 238, 236, 225));
                Stroke(g, R(x, y, w, h), Color.FromArgb(225, 42, 48, 55), 2f);
            }

            string color = PlateTextColor(style);
            string normalized = Safe(plate, string.Empty).ToUpperInvariant();
            var chars = new List<char>();
            for (int i = 0; i < normalized.Length && chars.Count < 8; i++)
            {
                if (char.IsLetterOrDigit(normalized[i])) chars.Add(normalized[i]);
            }
            if (chars.Count == 0)
            {
                normalized = "NOREAD";
                for (int i = 0; i < normalized.Length; i++) chars.Add(normalized[i]);
            }

            // Character height is 43% of the plate height, width is 49% of that height, and the
            // spacing adds 1.2% of the plate width. For a 272x136 plate that is 58.5 x 28.7 with a
            // step of 31.9. Five characters take about 156 units, which is under the 78% limit of
            // 212.
            float charH = h * 0.43f;
            float charW = charH * 0.49f;
            float charStep = charW + w * 0.012f;
            float totalTextW = chars.Count * charStep - (charStep - charW);
            float maxTextW = w * 0.78f;
            // Text wider than 78% of the plate is shrunk evenly. Eight characters on a 272-wide
            // plate measure about 252, giving a fit factor of about 0.84.
            if (totalTextW > maxTextW && totalTextW > 0.01f)
            {
                float fit = maxTextW / totalTextW;
                charH *= fit;
                charW *= fit;
                charStep *= fit;
                totalTextW = chars.Count * charStep - (charStep - charW);
            }

            float startX = x + ((w - totalTextW) / 2f);
            float yPos = y + h * 0.515f;
            for (int i = 0; i < chars.Count; i++)
            {
                char ch = chars[i];
                // Glyph images come from a folder named after the text colour, "blue_27x55" or
                // "yellow_27x55". A missing glyph is drawn as centred dark blue text at 62% of the
                // glyph height.
                bool drawn = DrawRuntimeImage(g, System.IO.Path.Combine("RoadWatch", "Custom", "plates", color + "_27x55"), ch.ToString(), startX + (i * charStep), yPos, charW, charH);
                if (!drawn)
                {
                    Text(g, ch.ToString(), startX + (i * charStep) + (charW / 2f), yPos, charH * 0.62f, Color.FromArgb(235, 18, 42, 92), true);
                }
            }
        }

        /// <summary>
        /// Style 3, and any other number without a case, uses the default BlueOnWhite1 background.
        /// </summary>
        private static string PlateBaseAsset(int style)
        {
            switch (style)
            {
                case 0: return "BlueOnWhite2";
                case 1: return "YellowOnBlack";
                case 2: return "YellowOnBlue";
                case 4: return "BlueOnWhite3";
                case 5: return "NorthYankton";
                default: return "BlueOnWhite1";
            }
        }

        /// <summary>
        /// Only styles 1 and 2 use yellow characters. Every other style uses blue, the same default
        /// that PlateBaseAsset gives.
        /// </summary>
        private static string PlateTextColor(int style)
        {
            return style == 1 || style == 2 ? "yellow" : "blue";
        }

        /// <summary>
        /// Shared panel chrome: dark body, blue border, a 54-tall header with the title on the left
        /// and the status text placed 110 units from the right edge.
        /// </summary>
        private void Panel(Graphics g, float x, float y, float w, float h, string title, string status, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(216, 4, 12, 22));
            Stroke(g, R(x, y, w, h), Color.FromArgb(185, 32, 92, 150), 1f);
            Fill(g, x, y, w, 54f * s, Color.FromArgb(232, 6, 20, 34));
            Text(g, title, x + 24f * s, y + 15f * s, 15f * s, Color.FromArgb(245, 65, 155, 255), false);
            Text(g, status, x + w - 110f * s, y + 18f * s, 9f * s, Muted(), false);
        }

        private void Pill(Graphics g, float x, float y, string text, bool on, float s)
        {
            Fill(g, x, y, 48f * s, 24f * s, Color.FromArgb(220, on ? 18 : 30, on ? 72 : 42, on ? 35 : 50));
            Stroke(g, R(x, y, 48f * s, 24f * s), Color.FromArgb(160, on ? 75 : 92, on ? 205 : 105, on ? 88 : 120), 1f);
            Text(g, on ? text : "OFF", x + 24f * s, y + 5f * s, 9f * s, on ? Color.FromArgb(235, 145, 235, 145) : Muted(), true);
        }

        private void Antenna(Graphics g, float x, float y, string text, bool active, float s)
        {
            Fill(g, x, y, 76f * s, 26f * s, Color.FromArgb(220, active ? 10 : 8, active ? 56 : 22, active ? 42 : 36));
            Stroke(g, R(x, y, 76f * s, 26f * s), Color.FromArgb(175, active ? 65 : 45, active ? 200 : 85, active ? 85 : 110), 1f);
            Text(g, text, x + 38f * s, y + 6f * s, 9f * s, active ? Color.FromArgb(245, 170, 240, 170) : Dim(), true);
        }

        /// <summary>
        /// Colour is chosen from the flag text: exactly "Clear" is green, anything containing
        /// "Expired" is amber, and everything else is red. Callers pass a value already run through
        /// Safe.
        /// </summary>
        private void Flag(Graphics g, float x, float y, string flag, float s)
        {
            bool clear = flag.Equals("Clear", StringComparison.OrdinalIgnoreCase);
            bool expired = flag.IndexOf("Expired", StringComparison.OrdinalIgnoreCase) >= 0;
            Color color = clear ? Color.FromArgb(245, 86, 215, 94) : expired ? Color.FromArgb(245, 245, 170, 66) : Color.FromArgb(245, 240, 76, 76);
            Text(g, flag.ToUpperInvariant(), x, y, 10f * s, color, false);
        }

        private void SubLine(Graphics g, float x, float y, float w, float s)
        {
            Fill(g, x, y, w, 2f * s, Color.FromArgb(160, 28, 70, 105));
        }
        #endregion
        /// <summary>
        /// Returns false when the texture cannot be loaded or drawing throws. Every caller with a
        /// fallback uses that result to draw plain shapes instead.
        /// </summary>
        private bool DrawRuntimeImage(Graphics g, string group, string assetName, float x, float y, float w, float h)
        {
            Texture texture = GetRuntimeImageTexture(group, assetName);
            if (texture == null) return false;
            try
            {
                RectangleF screen = ToScreen(x, y, w, h);
                g.DrawTexture(texture, screen);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up textures by "group:name", ignoring case, and loads
        /// RuntimeImagesPath/group/name.png. The group can hold subfolders built with Path.Combine.
        /// A missing file is cached as null, so later frames skip the File.Exists check. A load
        /// that throws returns null without caching, so it is tried again on the next call.
        /// </summary>
        private static Texture GetRuntimeImageTexture(string group, string assetName)
        {
            try
            {
                string safeGroup = Safe(group, string.Empty).Trim();
                string safeName = Safe(assetName, string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(safeGroup) || string.IsNullOrWhiteSpace(safeName)) return null;
                string key = safeGroup + ":" + safeName;
                Texture cached;
                if (ImageCache.TryGetValue(key, out cached)) return cached;

                string path = System.IO.Path.Combine(PatrolSuitePaths.RuntimeImagesPath, safeGroup, safeName + ".png");
                if (!System.IO.File.Exists(path))
                {
                    ImageCache[key] = null;
                    return null;
                }

                Texture texture = Game.CreateTextureFromFile(path);
                ImageCache[key] = texture;
                return texture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps virtual units onto the parent's bounds, or onto an unscaled 1920x1080 area without
        /// a parent. For a 1280x720 parent, (960, 540, 100, 50) becomes (640, 360, 66.7, 33.3).
        /// </summary>
        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            RectangleF area = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : (Parent as ISpatial).Bounds;
            float sx = area.Width / (float)VirtualWidth;
            float sy = area.Height / (float)VirtualHeight;
            return new RectangleF(area.X + x * sx, area.Y + y * sy, w * sx, h * sy);
        }

        /// <summary>
        /// Same mapping as ToScreen for a single point. It is used to place text.
        /// </summary>
        private PointF ToScreenPoint(float x, float y)
        {
            RectangleF area = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : (Parent as ISpatial).Bounds;
            return new PointF(area.X + x * (area.Width / VirtualWidth), area.Y + y * (area.Height / VirtualHeight));
        }

        private void Fill(Graphics g, float x, float y, float w, float h, Color color)
        {
            g.DrawRectangle(ToScreen(x, y, w, h), color);
        }

        /// <summary>
        /// Draws four filled bars along the inside of the converted rectangle. The line width is in
        /// screen pixels and is not scaled with the canvas.
        /// </summary>
        private void Stroke(Graphics g, RectangleF r, Color color, float width)
        {
            RectangleF o = ToScreen(r.X, r.Y, r.Width, r.Height);
            g.DrawRectangle(new RectangleF(o.X, o.Y, o.Width, width), color);
            g.DrawRectangle(new RectangleF(o.X, o.Bottom - width, o.Width, width), color);
            g.DrawRectangle(new RectangleF(o.X, o.Y, width, o.Height), color);
            g.DrawRectangle(new RectangleF(o.Right - width, o.Y, width, o.Height), color);
        }

        /// <summary>
        /// Font size scales by the smaller of the two axis ratios, so text does not stretch on
        /// uneven aspect ratios. Centring is horizontal only: the measured width is halved and
        /// subtracted, and y is always the top of the text.
        /// </summary>
        private void Text(Graphics g, string text, float x, float y, float size, Color color, bool centered)
        {
            RectangleF area = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : (Parent as ISpatial).Bounds;
            float fontSize = size * Math.Min(area.Width / VirtualWidth, area.Height / VirtualHeight);
            PointF p = ToScreenPoint(x, y);
            if (centered)
            {
                SizeF s = Graphics.MeasureText(Safe(text, " "), UiFont, fontSize);
                p.X -= s.Width / 2f;
            }
            g.DrawText(Safe(text, " "), UiFont, fontSize, p, color, area);
        }

        /// <summary>
        /// Builds a rectangle in virtual units. Stroke converts it to screen space itself, so it
        /// must not be passed through ToScreen first.
        /// </summary>
        private RectangleF R(float x, float y, float w, float h)
        {
            return new RectangleF(x, y, w, h);
        }

        private static float Readable(float baseSize, float s)
        {
            return Math.Max(baseSize * s, Math.Min(baseSize, 9f));
        }

        private static Color Dim()
        {
            return Color.FromArgb(220, 150, 172, 195);
        }

        private static Color Muted()
        {
            return Color.FromArgb(220, 165, 185, 205);
        }

        /// <summary>
        /// Treats null, empty and whitespace-only strings alike and returns the fallback for all of
        /// them. Other values are returned untrimmed.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Static, so every instance of this widget shares the loaded textures and the cached
        /// misses for the lifetime of the process.
        /// </summary>
        private static readonly Dictionary<string, Texture> ImageCache = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
    }
}
