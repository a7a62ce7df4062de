/*
 * Static helpers let the vehicle control service blend colours, draw rectangles and text on
 * screen, and check whether a vehicle is in water, all through game native calls. Each native call
 * is wrapped so that any exception is swallowed. A failed draw then does nothing, and a failed
 * query returns false, so the caller keeps running. Text helpers set font, scale, colour and
 * outline before the begin/add/end display sequence that uses them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rage;
using Rage.Native;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        private static Color BlendColor(Color from, Color to, float amount)
        {
            // Clamping keeps every channel within 0–255. For example, amount 0.5 from R=0 to R=200
            // gives 100, and amount 2 is treated as 1, which returns `to`.
            var bounded = Clamp(amount, 0f, 1f);
            var a = (int)Math.Round(from.A + (to.A - from.A) * bounded);
            var r = (int)Math.Round(from.R + (to.R - from.R) * bounded);
            var g = (int)Math.Round(from.G + (to.G - from.G) * bounded);
            var b = (int)Math.Round(from.B + (to.B - from.B) * bounded);
            return Color.FromArgb(a, r, g, b);
        }

        private static void DrawRect(float x, float y, float width, float height, Color color)
        {
            try
            {
                // The colour channels are passed in R, G, B, A order here, while Color.FromArgb
                // takes alpha first.
                NativeFunction.Natives.DRAW_RECT(x, y, width, height, color.R, color.G, color.B, color.A);
            }
            catch
            {
                // best-effort
            }
        }

        private static void DrawText(float x, float y, string text, float scale)
        {
            // The default colour is light grey with alpha 230, so it is slightly translucent.
            DrawText(x, y, text, scale, Color.FromArgb(230, 230, 230, 230));
        }

        private static void DrawText(float x, float y, string text, float scale, Color color)
        {
            try
            {
                NativeFunction.Natives.SET_TEXT_FONT(0);
                // Only the second scale argument carries the size; the first is passed as zero.
                NativeFunction.Natives.SET_TEXT_SCALE(0.0f, scale);
                NativeFunction.Natives.SET_TEXT_COLOUR(color.R, color.G, color.B, color.A);
                NativeFunction.Natives.SET_TEXT_OUTLINE();
                NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
                NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text);
                NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y);
            }
            catch
            {
                // best-effort
            }
        }

        private static void DrawTextCentered(float x, float y, string text, float scale, Color color)
        {
            try
            {
                NativeFunction.Natives.SET_TEXT_FONT(0);
                NativeFunction.Natives.SET_TEXT_SCALE(0.0f, scale);
                NativeFunction.Natives.SET_TEXT_COLOUR(color.R, color.G, color.B, color.A);
                NativeFunction.Natives.SET_TEXT_CENTRE(true);
                NativeFunction.Natives.SET_TEXT_OUTLINE();
                NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
                NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text);
                NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y);
                // Centering is switched back off so that later text drawn through DrawText stays
                // left-aligned.
                NativeFunction.Natives.SET_TEXT_CENTRE(false);
            }
            catch
            {
                // best-effort
            }
        }
        private static bool IsVehicleInWater(Vehicle vehicle)
        {
            try
            {
                return NativeFunction.Natives.IS_ENTITY_IN_WATER<bool>(vehicle);
            }
            catch
            {
                // Any failure in the native query is reported as not in water.
                return false;
            }
        }

    }
}
