/*
 * Draws a terminal-style overlay through game natives in normalized screen coordinates, where 0 to
 * 1 spans the screen's width or height. PushTransform sets shared static state. DrawRect, DrawText
 * and DrawSprite apply that state to every position and size until PopTransform clears it, so
 * callers wrap a group of draws in the pair. DrawTerminalFrame and DrawFooter build panels from
 * DrawRect and DrawText, so an active transform moves them too. Rectangles are snapped to whole
 * screen pixels after transforming.
 */
using System;
using Rage;
using Rage.Native;

namespace PatrolSuite.UI
{
    public static class TerminalRenderer
    {
        public static void PushTransform(float centerX, float centerY, float scale, float originX, float originY)
        {
            _transformActive = true;
            _transformCenterX = centerX;
            _transformCenterY = centerY;
            _transformOriginX = originX;
            _transformOriginY = originY;
            // A scale of 0.01 or less becomes 1, so a zero or negative scale draws at full size
            // rather than collapsing or mirroring.
            _transformScale = scale <= 0.01f ? 1f : scale;
        }

        public static void PopTransform()
        {
            // The fields go back to identity values rather than to any earlier push, so transforms
            // don't nest.
            _transformActive = false;
            _transformCenterX = 0f;
            _transformCenterY = 0f;
            _transformOriginX = 0f;
            _transformOriginY = 0f;
            _transformScale = 1f;
        }

        public static void DrawRect(float x, float y, float width, float height, int r, int g, int b, int a)
        {
            if (_transformActive)
            {
                x = TransformX(x);
                y = TransformY(y);
                width *= _transformScale;
                height *= _transformScale;
            }

            // Snapping runs after the transform, so the rounded edges are those of the final
            // on-screen rectangle.
            SnapRectToScreenPixels(ref x, ref y, ref width, ref height);

            NativeFunction.Natives.DRAW_RECT(
                x,
                y,
                width,
                height,
                r,
                g,
                b,
                a);
        }

        public static void DrawText(string text, float x, float y, float scale, int r, int g, int b, int a, bool centered)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty text is sent as a single space, so the text command still gets a
                // component.
                text = " ";
            }

            if (_transformActive)
            {
                x = TransformX(x);
                y = TransformY(y);
                // Text scale is multiplied like rectangle sizes, so text stays in proportion with
                // its panels.
                scale *= _transformScale;
            }

            // The full text state is set before every draw instead of relying on settings from
            // earlier calls.
            NativeFunction.Natives.SET_TEXT_FONT(0);
            NativeFunction.Natives.SET_TEXT_SCALE(scale, scale);
            NativeFunction.Natives.SET_TEXT_COLOUR(r, g, b, a);
            NativeFunction.Natives.SET_TEXT_CENTRE(centered);
            NativeFunction.Natives.SET_TEXT_OUTLINE();
            NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text);
            NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y);
        }

        public static void DrawSprite(string textureDictionary, string textureName, float x, float y, float width, float height, float heading, int r, int g, int b, int a)
        {
            // A missing dictionary or texture name skips the draw, and exceptions from the native
            // call below are caught and dropped.
            if (string.IsNullOrEmpty(textureDictionary) || string.IsNullOrEmpty(textureName))
            {
                return;
            }

            if (_transformActive)
            {
                x = TransformX(x);
                y = TransformY(y);
                width *= _transformScale;
                height *= _transformScale;
            }

            try
            {
                NativeFunction.Natives.DRAW_SPRITE(
                    textureDictionary,
                    textureName,
                    x,
                    y,
                    width,
                    height,
                    heading,
                    r,
                    g,
                    b,
                    a);
            }
            catch
            {
            }
        }

        public static void DrawTerminalFrame(string title, string subtitle)
        {
            // The panel spans x 0.18 to 0.82 (0.5 ± 0.32). Text at x 0.205 therefore sits 0.025
            // inside its left edge. The header spans y 0.155 to 0.221, with a thin accent line at
            // 0.220.
            DrawRect(0.50f, 0.500f, 0.640f, 0.690f, 4, 8, 12, 218);
            DrawRect(0.50f, 0.188f, 0.640f, 0.066f, 18, 34, 48, 240);
            DrawRect(0.50f, 0.220f, 0.640f, 0.004f, 80, 150, 210, 220);

            DrawText(title, 0.205f, 0.158f, 0.480f, 230, 245, 255, 255, false);
            DrawText(subtitle, 0.205f, 0.195f, 0.300f, 160, 200, 230, 240, false);
        }

        public static void DrawFooter(string help)
        {
            // The footer spans y 0.822 to 0.862, reaching past the main panel's bottom edge at
            // 0.845.
            DrawRect(0.50f, 0.842f, 0.640f, 0.040f, 10, 18, 24, 230);
            DrawText(help, 0.205f, 0.827f, 0.270f, 210, 220, 230, 230, false);
        }

        private static void SnapRectToScreenPixels(ref float x, ref float y, ref float width, ref float height)
        {
            try
            {
                int screenWidth = 0;
                int screenHeight = 0;
                NativeFunction.Natives.GET_ACTIVE_SCREEN_RESOLUTION(out screenWidth, out screenHeight);
                // An unknown resolution or a non-positive size leaves the rectangle as passed.
                if (screenWidth <= 0 || screenHeight <= 0 || width <= 0f || height <= 0f)
                {
                    return;
                }

                // Example at 1920 wide, x 0.5, width 0.64: left 345.6 rounds to 346 and right
                // 1574.4 rounds to 1574. This gives width 1228/1920 ≈ 0.6396 and centre x 0.5.
                float left = (x - width / 2f) * screenWidth;
                float right = (x + width / 2f) * screenWidth;
                float top = (y - height / 2f) * screenHeight;
                float bottom = (y + height / 2f) * screenHeight;

                left = (float)Math.Round(left);
                right = (float)Math.Round(right);
                top = (float)Math.Round(top);
                bottom = (float)Math.Round(bottom);

                // When both edges round to the same pixel, the rectangle is widened to one pixel,
                // so hairline rectangles stay visible.
                if (right <= left)
                {
                    right = left + 1f;
                }

                if (bottom <= top)
                {
                    bottom = top + 1f;
                }

                x = (left + right) / 2f / screenWidth;
                y = (top + bottom) / 2f / screenHeight;
                width = (right - left) / screenWidth;
                height = (bottom - top) / screenHeight;
            }
            catch
            {
            }
        }

        private static float TransformX(float x)
        {
            // The origin maps to the centre, and offsets from it are scaled. For example, centre
            // 0.5, origin 0.5, scale 0.8 moves x 0.18 to 0.5 − 0.32 × 0.8 = 0.244.
            return _transformCenterX + (x - _transformOriginX) * _transformScale;
        }

        private static float TransformY(float y)
        {
            return _transformCenterY + (y - _transformOriginY) * _transformScale;
        }

        private static bool _transformActive;
        private static float _transformCenterX;
        private static float _transformCenterY;
        private static float _transformOriginX;
        private static float _transformOriginY;
        /// <summary>
        /// The scale starts at 1, matching the state PopTransform restores.
        /// </summary>
        private static float _transformScale = 1f;
    }
}
