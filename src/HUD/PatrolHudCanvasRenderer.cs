/*
 * Draws a speed-limit sign image on a RawCanvasUI canvas at a given position and scale, with a
 * pulsing red outline when the state marks it over the limit and asks for one. The renderer builds
 * one canvas holding one full-screen widget on first use, creating the resource folders and a
 * minimal stylesheet if they are absent. Each Update hands the widget a state object and sets its
 * visibility. On every Draw the widget snaps the limit to a multiple of five between 25 and 65,
 * loads the matching PNG through a static cache, and maps 1920x1080 virtual coordinates onto its
 * parent's bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PatrolSuite.Core;
using Rage;
using RawCanvasUI;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;
using Graphics = Rage.Graphics;
using ISpatial = RawCanvasUI.Interfaces.ISpatial;

namespace PatrolSuite.HUD
{
    public sealed class PatrolHudCanvasRenderer : IDisposable
    {
        private Canvas _canvas = null;
        private PatrolHudCanvasWidget _widget = null;
        /// <summary>
        /// Guards EnsureLoaded so the canvas is built once; Dispose resets it, so the next Update
        /// builds a new canvas and widget.
        /// </summary>
        private bool _loaded = false;

        public void EnsureLoaded()
        {
            if (_loaded)
                return;

            string folder = PatrolSuitePaths.RawCanvasUiFolderPath;
            string resources = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheet = PatrolSuitePaths.RawCanvasUiStylesheetPath;

            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(resources);

            // A bare stylesheet element is written only when no file exists, so Load always
            // receives a stylesheet path that exists.
            if (!File.Exists(stylesheet))
                File.WriteAllText(stylesheet, "<Stylesheet />");

            _canvas = new Canvas();
            _widget = new PatrolHudCanvasWidget();

            _canvas.Add(_widget);
            _canvas.Load(resources, stylesheet);
            _loaded = true;
        }

        public void Update(PatrolHudCanvasState state)
        {
            EnsureLoaded();

            if (_widget != null)
            {
                _widget.State = state;
                // A null state hides the widget; Draw checks the same condition again on its own.
                _widget.IsVisible = state != null && state.Visible;
            }

            if (_canvas != null)
            {
                // Reapplied on every Update, so the canvas stays non-interactive.
                _canvas.IsInteractive = false;
            }
        }

        public void Dispose()
        {
            // Exceptions are swallowed so the fields below are always cleared.
            try
            {
                if (_canvas != null)
                    _canvas.IsInteractive = false;
                // The canvas stays loaded, so the dropped widget is hidden rather than left
                // drawing the last sign under the pair the next Update builds.
                if (_widget != null)
                    _widget.IsVisible = false;
            }
            catch
            {
            }

            _canvas = null;
            _widget = null;
            _loaded = false;
        }
    }

    public sealed class PatrolHudCanvasState
    {
        public bool Visible = false;
        /// <summary>
        /// X and Y are the sign's centre in 1920x1080 virtual coordinates.
        /// </summary>
        public int X = 0;
        public int Y = 0;
        /// <summary>
        /// Percent of the base sign size; Draw clamps it to 45..180.
        /// </summary>
        public int Scale;
        public int LimitMph;
        public bool OverLimit = false;
        /// <summary>
        /// The outline is drawn only when both this and OverLimit are true.
        /// </summary>
        public bool OverLimitOutline;
    }

    public sealed class PatrolHudCanvasWidget : BaseWidget
    {
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;

        /// <summary>
        /// Sign size in virtual pixels at scale 1.
        /// </summary>
        private const float SignBaseWidth = 54.0f;
        private const float SignBaseHeight = 68.0f;

        public PatrolHudCanvasWidget()
        {
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        public PatrolHudCanvasState State { get; set; }

        public override void Draw(Graphics g)
        {
            // Read once so a single Draw uses one state object even if Update swaps it.
            PatrolHudCanvasState state = State;

            if (state == null || !state.Visible)
                return;

            int limit = NormalizeLimit(state.LimitMph);
            // Scale 150 gives 1.5; 0 gives 0.45; 250 gives 1.8.
            float scale = Math.Max(0.45f, Math.Min(1.80f, state.Scale / 100.0f));

            float signWidth = SignBaseWidth * scale;
            float signHeight = SignBaseHeight * scale;

            // The sign is centred on X,Y: X 960 at scale 1 gives signX 933.
            float signX = state.X - signWidth / 2.0f;
            float signY = state.Y - signHeight / 2.0f;

            Texture speedSign = GetSpeedSignTexture(limit);

            // With no image, nothing is drawn, not even the outline.
            if (speedSign == null)
                return;

            try
            {
                RectangleF signBounds = ToScreen(signX, signY, signWidth, signHeight);
                g.DrawTexture(speedSign, signBounds);

                if (state.OverLimit && state.OverLimitOutline)
                {
                    DrawOverLimitPulse(g, new RectangleF(signX, signY, signWidth, signHeight), scale);
                }
            }
            catch
            {
            }
        }

        private void DrawOverLimitPulse(Graphics g, RectangleF signBounds, float scale)
        {
            try
            {
                // Masking the sign bit keeps seconds non-negative after TickCount wraps negative.
                double seconds = (Environment.TickCount & int.MaxValue) / 1000.0;
                // Pulse runs 0..1 with a period of about 1.21 seconds (2π/5.2).
                double pulse = (Math.Sin(seconds * 5.2) + 1.0) * 0.5;

                // Glow alpha swings 22..70 and edge alpha 110..225.
                int glowAlpha = 22 + (int)Math.Round(pulse * 48.0);
                int lineAlpha = 110 + (int)Math.Round(pulse * 115.0);
                // Thickness is applied in screen units after ToScreen and never drops below 2;
                // scale 1 gives 2.5.
                float thickness = Math.Max(2.0f, 2.5f * scale);

                RectangleF screenBounds = ToScreen(
                    signBounds.X,
                    signBounds.Y,
                    signBounds.Width,
                    signBounds.Height);

                // A faint fill over the whole sign, then four opaque bars along its edges.
                g.DrawRectangle(screenBounds, Color.FromArgb(glowAlpha, 255, 35, 30));

                g.DrawRectangle(
                    new RectangleF(screenBounds.X, screenBounds.Y, screenBounds.Width, thickness),
                    Color.FromArgb(lineAlpha, 255, 25, 25));

                g.DrawRectangle(
                    new RectangleF(screenBounds.X, screenBounds.Bottom - thickness, screenBounds.Width, thickness),
                    Color.FromArgb(lineAlpha, 255, 25, 25));

                g.DrawRectangle(
                    new RectangleF(screenBounds.X, screenBounds.Y, thickness, screenBounds.Height),
                    Color.FromArgb(lineAlpha, 255, 25, 25));

                g.DrawRectangle(
                    new RectangleF(screenBounds.Right - thickness, screenBounds.Y, thickness, screenBounds.Height),
                    Color.FromArgb(lineAlpha, 255, 25, 25));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by every widget and keyed by normalized limit; a missing file is stored as null
        /// so the disk is not checked again.
        /// </summary>
        private static readonly Dictionary<int, Texture> SpeedSignCache = new Dictionary<int, Texture>();

        private static Texture GetSpeedSignTexture(int limit)
        {
            try
            {
                limit = NormalizeLimit(limit);

                Texture cached;
                if (SpeedSignCache.TryGetValue(limit, out cached))
                    return cached;

                string folder = Path.Combine(PatrolSuitePaths.RuntimeImagesPath, "HUD", "SpeedLimits");
                // A limit of 45 loads speed_limit_45.png.
                string file = Path.Combine(folder, "speed_limit_" + limit.ToString("0") + ".png");

                if (!File.Exists(file))
                {
                    SpeedSignCache[limit] = null;
                    return null;
                }

                Texture texture = Game.CreateTextureFromFile(file);
                SpeedSignCache[limit] = texture;
                return texture;
            }
            catch
            {
                // Failures are not cached, so the load is retried on the next Draw.
                return null;
            }
        }

        private static int NormalizeLimit(int value)
        {
            if (value < 25)
                value = 25;

            if (value > 65)
                value = 65;

            // Example: 43 gives 8.6, rounded to 9, so 45; 42 gives 8.4, so 40. An int divided by 5
            // never lands on .5, so midpoint rounding does not matter.
            int rounded = (int)(Math.Round(value / 5.0) * 5.0);

            if (rounded < 25)
                return 25;

            if (rounded > 65)
                return 65;

            return rounded;
        }

        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            // Without a parent, coordinates map one to one onto the virtual space.
            RectangleF parentBounds = Parent == null
                ? new RectangleF(0, 0, VirtualWidth, VirtualHeight)
                : ((ISpatial)Parent).Bounds;

            // A 2560x1440 parent gives 1.333 on both axes, so a 54-wide sign becomes 72 wide.
            float scaleX = parentBounds.Width / (float)VirtualWidth;
            float scaleY = parentBounds.Height / (float)VirtualHeight;

            return new RectangleF(
                parentBounds.X + x * scaleX,
                parentBounds.Y + y * scaleY,
                w * scaleX,
                h * scaleY);
        }
    }
}
