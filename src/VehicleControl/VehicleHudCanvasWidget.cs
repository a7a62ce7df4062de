/*
 * Draws a vehicle HUD onto a 1920 by 1080 virtual canvas that is mapped into the parent widget's
 * bounds, or used as is when there is no parent. Everything shown comes from the
 * VehicleHudCanvasState assigned to State, which Draw reads once per call. That state drives a
 * status strip of cruise, DSC, gear, engine and seatbelt cells, a fuel gauge in horizontal or
 * vertical form, and a placement overlay with an optional cursor. Element positions in the state
 * are centre points in virtual units, and each element's size scales with its own percent setting.
 */
using System;
using System.Drawing;
using RawCanvasUI;
using RawCanvasUI.Widgets;
using Rage;
using Graphics = Rage.Graphics;

namespace PatrolSuite.VehicleControl
{
    public sealed class VehicleHudCanvasWidget : BaseWidget
    {
        const int VirtualWidth = 1920;
        const int VirtualHeight = 1080;
        const string UiFont = "Arial";

        /// <summary>
        /// Starts hidden at the full virtual size; Draw itself checks state.Visible, which is
        /// separate from IsVisible.
        /// </summary>
        public VehicleHudCanvasWidget()
        {
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        public VehicleHudCanvasState State { get; set; }

        /// <summary>
        /// Does nothing until a state is assigned and marked visible. Layers are drawn in the order
        /// status, fuel, placement text, cursor, so later layers paint over earlier ones where they
        /// overlap.
        /// </summary>
        public override void Draw(Graphics g)
        {
            var state = State;
            if (state == null || !state.Visible) return;
            if (state.StatusVisible) DrawStatusStrip(g, state);
            if (state.FuelVisible)
            {
                if (IsVertical(state.FuelOrientation)) DrawFuelVertical(g, state);
                else DrawFuelHorizontal(g, state);
            }
            if (state.PlacementMode)
            {
                // Placement hints sit at fixed virtual coordinates near the bottom-left and ignore
                // the element scales.
                var label = string.IsNullOrWhiteSpace(state.PlacementLabel) ? "MOVE DISPLAY" : state.PlacementLabel;
                Text(g, label, 24f, 1014f, 12f, Color.FromArgb(245, 255, 220, 90), false);
                Text(g, "Drag anywhere after grabbing it / wheel resize / arrows nudge / Enter save", 160f, 1014f, 10f, Color.FromArgb(220, 170, 190, 210), false);
                if (state.PlacementCursorVisible) DrawPlacementCursor(g, state.PlacementCursorX, state.PlacementCursorY);
            }
        }

        /// <summary>
        /// Widths are fixed virtual sizes times the scale. At StatusScale 100 the five cells plus
        /// four 4-unit gaps total 342 units, so the strip runs from StatusX - 171 to StatusX + 171.
        /// The backing panel extends 5 units sideways and 4 units vertically beyond the cells, also
        /// scaled.
        /// </summary>
        void DrawStatusStrip(Graphics g, VehicleHudCanvasState state)
        {
            var scale = UiScale(state.StatusScale);
            var h = 27f * scale;
            var gap = 4f * scale;
            var cruiseW = 54f * scale;
            var dscW = 54f * scale;
            var prndlW = 102f * scale;
            var engineW = 54f * scale;
            var seatbeltW = 62f * scale;
            var totalW = cruiseW + dscW + prndlW + engineW + seatbeltW + gap * 4f;
            var left = state.StatusX - totalW / 2f;
            var top = state.StatusY - h / 2f;
            Fill(g, left - 5f * scale, top - 4f * scale, totalW + 10f * scale, h + 8f * scale, Color.FromArgb(116, 0, 0, 0));
            Stroke(g, left - 5f * scale, top - 4f * scale, totalW + 10f * scale, h + 8f * scale, Color.FromArgb(70, 84, 94, 108), 1f);
            // Each cell returns the x where the next one begins, chaining the layout from left to
            // right. The seatbelt cell comes last, so it gets no trailing gap, and it is the only
            // cell that can pulse.
            left = DrawStatusCell(g, left, top, cruiseW, h, "CRS", state.CruisePercent, gap, scale);
            left = DrawStatusCell(g, left, top, dscW, h, "DSC", state.DscPercent, gap, scale);
            left = DrawPrndlCell(g, left, top, prndlW, h, Safe(state.PrndlMode, "N"), gap, scale);
            left = DrawStatusCell(g, left, top, engineW, h, "ENG", state.EnginePercent, gap, scale);
            DrawStatusCell(g, left, top, seatbeltW, h, "SBLT", state.SeatbeltPercent, 0f, scale, state.SeatbeltPulse);
        }

        float DrawStatusCell(Graphics g, float x, float y, float w, float h, string label, float percent, float gap, float s)
        {
            return DrawStatusCell(g, x, y, w, h, label, percent, gap, s, false);
        }

        /// <summary>
        /// Draws one labelled cell whose bottom bar and label take their colour from
        /// GetHealthColor. Pulse swaps in a red background and border and a near-white label, while
        /// the bar keeps the health colour at a higher alpha. Returns x + w + gap.
        /// </summary>
        float DrawStatusCell(Graphics g, float x, float y, float w, float h, string label, float percent, float gap, float s, bool pulse)
        {
            var c = GetHealthColor(percent);
            Fill(g, x, y, w, h, pulse ? Color.FromArgb(218, 94, 8, 8) : Color.FromArgb(190, 5, 8, 12));
            Stroke(g, x, y, w, h, pulse ? Color.FromArgb(155, 255, 82, 82) : Color.FromArgb(88, 82, 92, 104), 1f);
            Fill(g, x + 4f * s, y + h - 6f * s, w - 8f * s, 3f * s, Color.FromArgb(pulse ? 238 : 212, c.R, c.G, c.B));
            Text(g, label, x + w / 2f, y + 6.2f * s, 11f * s, pulse ? Color.FromArgb(255, 255, 232, 232) : c, true);
            return x + w + gap;
        }

        /// <summary>
        /// Splits the cell into five equal slots for P, R, N, D and L and highlights the slot whose
        /// letter equals the trimmed, upper-cased activeMode. A blank mode falls back to N. A value
        /// longer than one letter, such as 'D2', matches no slot, so nothing is highlighted. At
        /// scale 1 each slot is 102 / 5 = 20.4 units wide.
        /// </summary>
        float DrawPrndlCell(Graphics g, float x, float y, float w, float h, string activeMode, float gap, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(198, 3, 6, 10));
            Stroke(g, x, y, w, h, Color.FromArgb(105, 82, 96, 110), 1f);
            var modes = "PRNDL";
            var active = Safe(activeMode, "N").Trim().ToUpperInvariant();
            var unit = w / 5f;
            for (int i = 0; i < modes.Length; i++)
            {
                var mode = modes[i].ToString();
                var isActive = string.Equals(mode, active, StringComparison.OrdinalIgnoreCase);
                var c = isActive ? Color.FromArgb(245, 68, 230, 116) : Color.FromArgb(220, 230, 234, 238);
                var cx = x + unit * i + unit / 2f;
                if (isActive)
                {
                    // The active slot gets an underline 60% of the slot width and a faint backing
                    // 78% wide, both centred on the letter.
                    Fill(g, cx - unit * 0.30f, y + h - 6f * s, unit * 0.60f, 3f * s, Color.FromArgb(230, c.R, c.G, c.B));
                    Fill(g, cx - unit * 0.39f, y + 4f * s, unit * 0.78f, h - 8f * s, Color.FromArgb(38, c.R, c.G, c.B));
                }
                Text(g, mode, cx, y + 6.2f * s, 11f * s, c, true);
            }
            return x + w + gap;
        }

        /// <summary>
        /// Horizontal gauge, 318 by 31 units at scale 1 and centred on FuelX, FuelY. The bar starts
        /// 58 units in and is 206 units long, so 50% fuel fills 103 units from the left. The
        /// percent is clamped to 0 to 100 before it sets either the colour or the fill.
        /// </summary>
        void DrawFuelHorizontal(Graphics g, VehicleHudCanvasState state)
        {
            var scale = UiScale(state.FuelScale);
            var w = 318f * scale;
            var h = 31f * scale;
            var left = state.FuelX - w / 2f;
            var top = state.FuelY - h / 2f;
            var percent = Clamp(state.FuelPercent, 0f, 100f);
            var health = GetFuelColor(percent);
            Fill(g, left + 4f * scale, top + 4f * scale, w - 8f * scale, h - 8f * scale, Color.FromArgb(104, 0, 0, 0));
            Stroke(g, left + 4f * scale, top + 4f * scale, w - 8f * scale, h - 8f * scale, Color.FromArgb(62, 82, 92, 104), 1f);
            TextShadow(g, "FUEL", left + 10f * scale, top + 5.2f * scale, 10.5f * scale, Color.FromArgb(235, 230, 235, 242), false, scale);
            // Math.Round on the value widened to double rounds halves to even, so 12.5 shows as
            // 12%.
            TextShadow(g, Math.Round(percent).ToString("0") + "%", left + w - 44f * scale, top + 5.2f * scale, 10.5f * scale, Color.FromArgb(235, 230, 235, 242), false, scale);
            var barX = left + 58f * scale;
            var barY = top + 13.5f * scale;
            var barW = w - 112f * scale;
            var barH = 7f * scale;
            Fill(g, barX, barY, barW, barH, Color.FromArgb(150, 0, 0, 0));
            Stroke(g, barX - 1f * scale, barY - 1f * scale, barW + 2f * scale, barH + 2f * scale, Color.FromArgb(82, 82, 92, 104), 1f);
            var filled = barW * (percent / 100f);
            // Fills of half a virtual unit or less are skipped, so an empty or nearly empty tank
            // shows only the dark track.
            if (filled > 0.5f) Fill(g, barX, barY, filled, barH, Color.FromArgb(232, health.R, health.G, health.B));
        }

        /// <summary>
        /// Vertical gauge, 30 by 158 units at scale 1. The 104-unit bar fills upward from its
        /// bottom edge, so 25% fuel draws 26 units starting at barY + 78.
        /// </summary>
        void DrawFuelVertical(Graphics g, VehicleHudCanvasState state)
        {
            var scale = UiScale(state.FuelScale);
            var w = 30f * scale;
            var h = 158f * scale;
            var left = state.FuelX - w / 2f;
            var top = state.FuelY - h / 2f;
            var percent = Clamp(state.FuelPercent, 0f, 100f);
            var health = GetFuelColor(percent);
            Fill(g, left + 4f * scale, top + 5f * scale, w - 8f * scale, h - 10f * scale, Color.FromArgb(104, 0, 0, 0));
            Stroke(g, left + 4f * scale, top + 5f * scale, w - 8f * scale, h - 10f * scale, Color.FromArgb(62, 82, 92, 104), 1f);
            TextShadow(g, "FUEL", left + w / 2f, top + 6f * scale, 8.2f * scale, Color.FromArgb(235, 230, 235, 242), true, scale);
            var barW = 7f * scale;
            var barX = left + w / 2f - barW / 2f;
            var barY = top + 28f * scale;
            var barH = 104f * scale;
            Fill(g, barX, barY, barW, barH, Color.FromArgb(150, 0, 0, 0));
            Stroke(g, barX - 1f * scale, barY - 1f * scale, barW + 2f * scale, barH + 2f * scale, Color.FromArgb(82, 82, 92, 104), 1f);
            var filled = barH * (percent / 100f);
            if (filled > 0.5f) Fill(g, barX, barY + barH - filled, barW, filled, Color.FromArgb(232, health.R, health.G, health.B));
            TextShadow(g, Math.Round(percent).ToString("0") + "%", left + w / 2f, top + h - 18f * scale, 9f * scale, Color.FromArgb(235, 230, 235, 242), true, scale);
        }

        /// <summary>
        /// The cursor is drawn at a fixed virtual size whatever the scale settings. A black copy
        /// offset by 2 units acts as a shadow under the white arrow, and the two short bars below
        /// it follow the same shadow-then-white order.
        /// </summary>
        void DrawPlacementCursor(Graphics g, float x, float y)
        {
            DrawCursorShape(g, x + 2f, y + 2f, Color.FromArgb(220, 0, 0, 0));
            DrawCursorShape(g, x, y, Color.FromArgb(248, 248, 252, 255));
            Fill(g, x + 6f, y + 22f, 7f, 2f, Color.FromArgb(225, 0, 0, 0));
            Fill(g, x + 5f, y + 21f, 7f, 2f, Color.FromArgb(245, 248, 252, 255));
        }

        /// <summary>
        /// Five 3-unit columns of shrinking height (22, 16, 11, 7, 4), each stepped 3 units right
        /// and down, form a stepped arrow whose point is at x, y.
        /// </summary>
        void DrawCursorShape(Graphics g, float x, float y, Color color)
        {
            Fill(g, x, y, 3f, 22f, color);
            Fill(g, x + 3f, y + 3f, 3f, 16f, color);
            Fill(g, x + 6f, y + 6f, 3f, 11f, color);
            Fill(g, x + 9f, y + 9f, 3f, 7f, color);
            Fill(g, x + 12f, y + 12f, 3f, 4f, color);
        }

        static bool IsVertical(string orientation) { return string.Equals(orientation, "Vertical", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Maps a percent setting to a size factor clamped to 0.7 to 1.5: 50 gives 0.7, 120 gives
        /// 1.2 and 200 gives 1.5.
        /// </summary>
        static float UiScale(int percent) { return Math.Max(0.7f, Math.Min(1.5f, percent / 100f)); }
        /// <summary>
        /// Status colours are near white at 67 and above, amber from 34 to below 67, and red below
        /// 34; for example, 50 is amber.
        /// </summary>
        static Color GetHealthColor(float percent) { var p = Clamp(percent, 0f, 100f); if (p >= 67f) return Color.FromArgb(235, 230, 235, 242); if (p >= 34f) return Color.FromArgb(245, 255, 184, 66); return Color.FromArgb(245, 255, 74, 74); }
        /// <summary>
        /// Fuel uses much lower thresholds than status: 6 or less is red, above 6 up to 18 is
        /// amber, and above 18 is near white.
        /// </summary>
        static Color GetFuelColor(float percent) { var p = Clamp(percent, 0f, 100f); if (p <= 6f) return Color.FromArgb(245, 255, 74, 74); if (p <= 18f) return Color.FromArgb(245, 255, 184, 66); return Color.FromArgb(245, 235, 235, 235); }
        static float Clamp(float value, float min, float max) { if (value < min) return min; if (value > max) return max; return value; }

        void Fill(Graphics g, float x, float y, float w, float h, Color color) { g.DrawRectangle(ToScreen(x, y, w, h), color); }
        /// <summary>
        /// Outlines a box by drawing four filled edge strips. Width is applied after conversion to
        /// screen space, so a 1-unit border stays one screen pixel thick at any parent size.
        /// </summary>
        void Stroke(Graphics g, float x, float y, float w, float h, Color color, float width) { var r = ToScreen(x, y, w, h); g.DrawRectangle(new RectangleF(r.X, r.Y, r.Width, width), color); g.DrawRectangle(new RectangleF(r.X, r.Bottom - width, r.Width, width), color); g.DrawRectangle(new RectangleF(r.X, r.Y, width, r.Height), color); g.DrawRectangle(new RectangleF(r.Right - width, r.Y, width, r.Height), color); }
        /// <summary>
        /// A translucent black copy is offset by one scaled unit down and right, then the text is
        /// drawn over it.
        /// </summary>
        void TextShadow(Graphics g, string text, float x, float y, float size, Color color, bool centered, float s) { Text(g, text, x + 1f * s, y + 1f * s, size, Color.FromArgb(185, 0, 0, 0), centered); Text(g, text, x, y, size, color, centered); }
        /// <summary>
        /// Font size is scaled by the smaller of the horizontal and vertical ratios, so text never
        /// outgrows the narrower axis; for example, a 1280 by 720 parent gives 2/3, turning size 12
        /// into 8. Centred text is shifted left by half its measured width, so x marks its middle.
        /// Blank text is drawn as a single space.
        /// </summary>
        void Text(Graphics g, string text, float x, float y, float size, Color color, bool centered)
        {
            var parentBounds = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            var fontSize = (size * Math.Min(parentBounds.Width / VirtualWidth, parentBounds.Height / VirtualHeight));
            var point = ToScreenPoint(x, y);
            var content = Safe(text, " ");
            if (centered) { var measured = Rage.Graphics.MeasureText(content, UiFont, fontSize); point.X -= measured.Width / 2f; }
            g.DrawText(content, UiFont, fontSize, point, color, parentBounds);
        }
        /// <summary>
        /// Converts virtual units to screen space by scaling each axis separately and offsetting by
        /// the parent origin; with a 1280 by 720 parent at the origin, virtual point (960, 540)
        /// lands at (640, 360).
        /// </summary>
        RectangleF ToScreen(float x, float y, float w, float h)
        {
            var parent = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            var sx = parent.Width / VirtualWidth;
            var sy = parent.Height / VirtualHeight;
            return new RectangleF(parent.X + x * sx, parent.Y + y * sy, w * sx, h * sy);
        }
        PointF ToScreenPoint(float x, float y)
        {
            var parent = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            return new PointF(parent.X + x * (parent.Width / VirtualWidth), parent.Y + y * (parent.Height / VirtualHeight));
        }
        /// <summary>
        /// Null or blank values become the fallback, so labels and modes never reach drawing as
        /// null.
        /// </summary>
        static string Safe(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value; }
    }
}
