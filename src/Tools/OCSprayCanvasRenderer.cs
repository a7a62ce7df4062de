/*
 * Draws an OC spray status panel on a RawCanvasUI canvas, laid out in a 1920x1080 virtual space
 * that is scaled to the parent's bounds. The renderer builds the canvas lazily: it makes sure the
 * textures folder and a minimal stylesheet exist on disk, then loads the canvas. On each update it
 * hands the caller's state object to the widget and sets the widget's visibility from it. The
 * widget reads that shared state in Draw, clamps scale and position so the panel stays on screen,
 * and paints rectangles and text through helpers that convert virtual coordinates to screen
 * coordinates. The accent colour moves from orange to amber to red as the canister goes low and
 * then empty.
 */
using System;
using System.Drawing;
using RawCanvasUI;
using RawCanvasUI.Interfaces;
using RawCanvasUI.Widgets;
using Rage;
using PatrolSuite.Core;
using Graphics = Rage.Graphics;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// Standalone RawCanvasUI renderer for the OCSpray HUD.
    /// </summary>
    public sealed class OCSprayCanvasRenderer : IDisposable
    {
        private Canvas _canvas;
        private OCSprayCanvasWidget _widget;
        /// <summary>
        /// Set once the canvas has loaded, so the folders, stylesheet and canvas are created at
        /// most once until Dispose clears this flag.
        /// </summary>
        private bool _loaded;

        public void EnsureLoaded()
        {
            if (_loaded)
                return;

            string folder = PatrolSuitePaths.RawCanvasUiFolderPath;
            string texturesPath = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheetPath = PatrolSuitePaths.RawCanvasUiStylesheetPath;

            // Directory.CreateDirectory does nothing when the folder already exists, so running
            // setup again does no harm.
            System.IO.Directory.CreateDirectory(folder);
            System.IO.Directory.CreateDirectory(texturesPath);

            // A placeholder stylesheet is written only when no file exists, so Load always has a
            // file to read and an existing stylesheet is left as it is.
            if (!System.IO.File.Exists(stylesheetPath))
                System.IO.File.WriteAllText(stylesheetPath, "<Stylesheet />");

            _canvas = new Canvas();
            _widget = new OCSprayCanvasWidget();
            _canvas.Add(_widget);
            _canvas.Load(texturesPath, stylesheetPath);
            _loaded = true;
        }

        /// <summary>
        /// Stores the state reference rather than a copy, so later changes to the same object show
        /// on the next Draw; a null state hides the widget.
        /// </summary>
        public void Update(OCSprayCanvasState state)
        {
            EnsureLoaded();

            if (_widget != null)
            {
                _widget.State = state;
                _widget.IsVisible = state != null && state.Visible;
            }

            if (_canvas != null)
                _canvas.IsInteractive = false;
        }

        /// <summary>
        /// Clears the references and the loaded flag, so a later Update or EnsureLoaded builds a
        /// fresh canvas; any exception raised while switching off interactivity is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_canvas != null)
                    _canvas.IsInteractive = false;
            }
            catch { }

            _canvas = null;
            _widget = null;
            _loaded = false;
        }
    }

    /// <summary>
    /// Mutable snapshot filled in by the caller. X and Y are the panel centre in virtual pixels.
    /// Scale and Percent are percentages, clamped when drawn to 70–150 and 0–100.
    /// </summary>
    public sealed class OCSprayCanvasState
    {
        public bool Visible;
        public bool PlacementMode;

        public int X;
        public int Y;
        public int Scale;

        public bool CursorVisible;
        public int CursorX;
        public int CursorY;

        public int Percent;
        public bool IsSpraying;
        public bool IsEmpty;
        public bool IsLow;

        public string ModeText;
        public string TargetText;
        public string SignalText;

        public bool DebugEnabled;
        public string DebugLine1;
        public string DebugLine2;
    }

    public sealed class OCSprayCanvasWidget : BaseWidget
    {
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;
        private const string UiFont = "Arial";
        private const float BaseWidth = 370f;
        private const float BaseHeight = 126f;

        /// <summary>
        /// Sized to the full virtual screen and hidden until Update sets visibility.
        /// </summary>
        public OCSprayCanvasWidget()
        {
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        public OCSprayCanvasState State { get; set; }

        /// <summary>
        /// Covers the parent's whole area so the virtual space maps onto it; bounds stay unchanged
        /// when there is no parent.
        /// </summary>
        public override void UpdateBounds()
        {
            if (Parent == null)
                return;

            Bounds = Parent.Bounds;
        }

        public override void Draw(Graphics g)
        {
            OCSprayCanvasState st = State;
            if (st == null || !st.Visible)
                return;

            // Example: Scale 200 gives 2.0, which is clamped to 1.5, so the panel is 555x189
            // virtual pixels.
            float scale = Math.Max(0.70f, Math.Min(1.50f, st.Scale / 100f));
            float w = BaseWidth * scale;
            float h = BaseHeight * scale;
            // X and Y mark the centre; with w at 370 and X at 100, x becomes 100 minus 185, which
            // is -85, clamped to 0.
            float x = Math.Max(0f, Math.Min(VirtualWidth - w, st.X - w / 2f));
            float y = Math.Max(0f, Math.Min(VirtualHeight - h, st.Y - h / 2f));

            DrawShell(g, x, y, w, h, scale, st);

            if (st.PlacementMode)
            {
                // Both hint lines share one baseline just below the panel, and the second starts
                // 94 scaled units to the right of the first.
                Text(g, "MOVE OC SPRAY", x, y + h + 12f * scale, 12f * scale, Color.FromArgb(235, 240, 215, 130), false);
                Text(g, "Use the GTA cursor / drag / wheel resize / Enter save",
                     x + 94f * scale,
                     y + h + 12f * scale,
                     8.2f * scale,
                     Color.FromArgb(220, 170, 190, 210), false);
            }
        }

        /// <summary>
        /// Every offset is a base unit multiplied by s, so the layout keeps its proportions at any
        /// scale; empty takes colour precedence over low.
        /// </summary>
        private void DrawShell(Graphics g, float x, float y, float w, float h, float s, OCSprayCanvasState st)
        {
            Color accent = st.IsEmpty
                ? Color.FromArgb(245, 235, 70, 70)
                : st.IsLow
                    ? Color.FromArgb(245, 245, 180, 72)
                    : Color.FromArgb(245, 255, 126, 72);

            // Same hue as the accent at lower alpha, used for the header underline.
            Color accentDim = Color.FromArgb(115, accent.R, accent.G, accent.B);
            Color textMain = Color.FromArgb(238, 235, 242, 248);
            Color textSub = Color.FromArgb(210, 150, 165, 180);

            Fill(g, x, y, w, h, Color.FromArgb(236, 7, 10, 14));
            Stroke(g, R(x, y, w, h), Color.FromArgb(210, 62, 72, 84), 2f);
            Stroke(g, R(x + 6f * s, y + 6f * s, w - 12f * s, h - 12f * s), Color.FromArgb(85, 120, 136, 150), 1f);

            float inset = 18f * s;
            float headerY = y + 12f * s;
            float headerH = 27f * s;
            Fill(g, x + inset, headerY, w - inset * 2f, headerH, Color.FromArgb(224, 15, 20, 26));
            Fill(g, x + inset, headerY + headerH + 2f * s, w - inset * 2f, 2f * s, accentDim);
            Text(g, "OC SPRAY", x + inset + 9f * s, headerY + 7f * s, 15f * s, accent, false);

            // Indicator buttons: OC is lit while the canister is not empty, and the second button
            // reads ON and is lit while spraying.
            DrawButton(g, x + w - 78f * s, headerY + 5f * s, "OC", !st.IsEmpty, s);
            DrawButton(g, x + w - 44f * s, headerY + 5f * s, st.IsSpraying ? "ON" : "ID", st.IsSpraying, s);

            // Empty takes precedence over spraying.
            string stateText = st.IsEmpty ? "EMPTY" : (st.IsSpraying ? "SPRAYING" : "READY");
            Text(g, stateText,
                 x + w - 146f * s,
                 headerY + 9f * s,
                 9f * s,
                 st.IsEmpty ? Color.FromArgb(245, 255, 92, 92) : Color.FromArgb(235, 198, 225, 205), false);

            float barX = x + inset + 2f * s;
            float barY = y + 58f * s;
            float barW = w - (inset + 2f * s) * 2f;
            float barH = 12f * s;
            // Percent 45 gives a ratio of 0.45, which fills 45% of the bar; out-of-range values
            // fill it empty or full, while the label shows the raw number.
            float ratio = Math.Max(0f, Math.Min(1f, st.Percent / 100f));

            Fill(g, barX, barY, barW, barH, Color.FromArgb(220, 23, 29, 35));
            Fill(g, barX, barY, barW * ratio, barH, accent);
            Stroke(g, R(barX, barY, barW, barH), Color.FromArgb(135, 180, 190, 200), 1f);

            Text(g, st.Percent.ToString() + "% CANISTER", x + w - 132f * s, barY + 16f * s, 9.5f * s, accent, false);

            // Null or whitespace texts fall back to defaults, and the mode default depends on
            // whether spraying is active.
            string mode = Safe(st.ModeText, st.IsSpraying ? "FACE EXPOSURE" : "SAFE");
            string target = Safe(st.TargetText, "No target");
            string signal = Safe(st.SignalText, "READY");

            float textY = y + 79f * s;
            Text(g, mode, x + inset + 2f * s, textY, 11f * s, textMain, false);
            Text(g, target, x + inset + 2f * s, textY + 19f * s, 9.5f * s, textSub, false);
            Text(g, signal, x + w - 132f * s, textY + 19f * s, 9.5f * s, accent, false);

            if (st.DebugEnabled)
            {
                // The debug box is drawn 5 scaled units below the panel's bottom edge.
                float dy = y + h + 5f * s;
                Fill(g, x, dy, w, 38f * s, Color.FromArgb(178, 4, 8, 12));
                Stroke(g, R(x, dy, w, 38f * s), Color.FromArgb(120, 245, 185, 85), 1f);
                Text(g, Safe(st.DebugLine1, "DBG Idle"), x + 12f * s, dy + 7f * s, 9f * s, Color.FromArgb(230, 245, 210, 135), false);
                Text(g, Safe(st.DebugLine2, "No exposure"), x + 12f * s, dy + 22f * s, 8.5f * s, Color.FromArgb(220, 190, 205, 220), false);
            }
        }

        /// <summary>
        /// Draws a 27x17 base-unit box that is green when active and grey otherwise, with the label
        /// centred on the box's horizontal midpoint.
        /// </summary>
        private void DrawButton(Graphics g, float x, float y, string label, bool active, float s)
        {
            Color bg = active ? Color.FromArgb(225, 26, 66, 38) : Color.FromArgb(225, 32, 35, 42);
            Color border = active ? Color.FromArgb(180, 88, 215, 112) : Color.FromArgb(150, 102, 112, 126);
            Color labelColor = active ? Color.FromArgb(235, 152, 245, 154) : Color.FromArgb(200, 160, 170, 184);

            Fill(g, x, y, 27f * s, 17f * s, bg);
            Stroke(g, R(x, y, 27f * s, 17f * s), border, 1f);
            Text(g, label, x + 13.5f * s, y + 4f * s, 7.5f * s, labelColor, true);
        }

        /// <summary>
        /// Scales each axis on its own. Example: a 1280x720 parent gives factors of 2/3, so virtual
        /// (960,540) maps to (640,360) plus the parent origin. With no parent the mapping leaves
        /// values unchanged.
        /// </summary>
        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            RectangleF b = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            float sx = b.Width / VirtualWidth;
            float sy = b.Height / VirtualHeight;
            return new RectangleF(b.X + x * sx, b.Y + y * sy, w * sx, h * sy);
        }

        /// <summary>
        /// Point form of the same mapping, used for text anchors.
        /// </summary>
        private PointF ToScreenPoint(float x, float y)
        {
            RectangleF b = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            float sx = b.Width / VirtualWidth;
            float sy = b.Height / VirtualHeight;
            return new PointF(b.X + x * sx, b.Y + y * sy);
        }

        private void Fill(Graphics g, float x, float y, float w, float h, Color color)
        {
            g.DrawRectangle(ToScreen(x, y, w, h), color);
        }

        /// <summary>
        /// Outlines by filling four bars along the inside edges of the mapped rectangle; width is
        /// in screen pixels and is not scaled.
        /// </summary>
        private void Stroke(Graphics g, RectangleF r, Color color, float width)
        {
            RectangleF b = ToScreen(r.X, r.Y, r.Width, r.Height);
            g.DrawRectangle(new RectangleF(b.X, b.Y, b.Width, width), color);
            g.DrawRectangle(new RectangleF(b.X, b.Bottom - width, b.Width, width), color);
            g.DrawRectangle(new RectangleF(b.X, b.Y, width, b.Height), color);
            g.DrawRectangle(new RectangleF(b.Right - width, b.Y, width, b.Height), color);
        }

        /// <summary>
        /// Font size uses the smaller axis factor so text is not stretched on parents that are not
        /// 16:9; centred text is shifted left by half its measured width.
        /// </summary>
        private void Text(Graphics g, string text, float x, float y, float size, Color color, bool centered)
        {
            RectangleF b = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            float scale = Math.Min(b.Width / VirtualWidth, b.Height / VirtualHeight);
            float actual = size * scale;
            PointF p = ToScreenPoint(x, y);

            if (centered)
            {
                // Null or blank text is replaced by a single space both here and when drawing.
                SizeF measured = Graphics.MeasureText(Safe(text, " "), UiFont, actual);
                p.X -= measured.Width / 2f;
            }

            g.DrawText(Safe(text, " "), UiFont, actual, p, color, b);
        }

        private RectangleF R(float x, float y, float w, float h)
        {
            return new RectangleF(x, y, w, h);
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace-only values.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
