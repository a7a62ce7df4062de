/*
 * Draws a smart-taser status panel on a RawCanvasUI canvas. SmartTaserCanvasRenderer builds the
 * canvas on first use and then hands each state snapshot to one SmartTaserCanvasWidget. On every
 * draw the widget reads that snapshot and lays the panel out in a 1920x1080 virtual space, then
 * maps it onto the parent's bounds. Bolt icons are PNGs generated once per colour with
 * System.Drawing, loaded as game textures and cached by ARGB value. When no texture is available,
 * the bolt is drawn from rectangles instead. Hide clears the snapshot, and Dispose drops the
 * canvas so that the next Update rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PatrolSuite.Core;
using RawCanvasUI;
using RawCanvasUI.Widgets;
using Rage;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// Owns the one canvas and widget pair; callers only push state through Update and tear down
    /// through Hide or Dispose.
    /// </summary>
    public sealed class SmartTaserCanvasRenderer : IDisposable
    {
        private Canvas _canvas;
        private SmartTaserCanvasWidget _widget;
        /// <summary>
        /// Guards EnsureLoaded so the canvas is built only once, until Dispose resets this flag.
        /// </summary>
        private bool _loaded;

        public void EnsureLoaded()
        {
            // Returns at once after the first successful load, so Update can call this on every
            // frame at almost no cost.
            if (_loaded) return;

            string folder = PatrolSuitePaths.RawCanvasUiFolderPath;
            string texturesPath = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheetPath = PatrolSuitePaths.RawCanvasUiStylesheetPath;
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(texturesPath);
            // Writes a minimal stylesheet only when none exists, so an existing file is never
            // overwritten and Load always has a file to read.
            if (!File.Exists(stylesheetPath)) File.WriteAllText(stylesheetPath, "<Stylesheet />");

            _canvas = new Canvas();
            _widget = new SmartTaserCanvasWidget();
            _canvas.Add(_widget);
            _canvas.Load(texturesPath, stylesheetPath);
            // Set only after Load returns; if any earlier step throws, the flag stays false and
            // the next call starts again with a new Canvas.
            _loaded = true;
        }

        /// <summary>
        /// The first call builds the canvas through EnsureLoaded. A null state, or one with Visible
        /// false, leaves the widget hidden, but the state is still stored.
        /// </summary>
        public void Update(SmartTaserCanvasState state)
        {
            EnsureLoaded();
            if (_widget != null)
            {
                _widget.State = state;
                _widget.IsVisible = state != null && state.Visible;
            }
            if (_canvas != null)
            {
                // Applied on every call, not only at load time, so the canvas is non-interactive
                // after each update.
                _canvas.IsInteractive = false;
            }
        }

        /// <summary>
        /// Clearing State makes Draw return early even if IsVisible is set again later. This does
        /// not call EnsureLoaded, so before the first Update it does nothing, and it never throws.
        /// </summary>
        public void Hide()
        {
            try
            {
                if (_widget != null)
                {
                    _widget.IsVisible = false;
                    _widget.State = null;
                }
                if (_canvas != null)
                {
                    _canvas.IsInteractive = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops both references and clears _loaded, so a later Update builds a fresh canvas and
        /// widget; the static bolt texture cache is left as it is.
        /// </summary>
        public void Dispose()
        {
            try { if (_canvas != null) _canvas.IsInteractive = false; }
            catch { }
            _canvas = null;
            _widget = null;
            _loaded = false;
        }
    }

    /// <summary>
    /// Plain snapshot of fields that the widget's Draw reads each frame; it has no logic of its
    /// own.
    /// </summary>
    public sealed class SmartTaserCanvasState
    {
        public bool Visible;
        public bool PlacementMode;
        /// <summary>
        /// X and Y are the panel's centre in the 1920x1080 virtual space, not its top-left corner.
        /// </summary>
        public int X;
        public int Y;
        /// <summary>
        /// A percentage: 100 draws the panel at its base size, and Draw clamps the result to
        /// between 60 and 150.
        /// </summary>
        public int Scale;
        public bool CursorVisible;
        public int CursorX;
        public int CursorY;
        public int MaxCartridges;
        public int RemainingCartridges;
        /// <summary>
        /// Read as a fraction from 0 to 1 and clamped in DrawChargeMeter; 0.98 or more counts as
        /// full charge.
        /// </summary>
        public float ChargeProgress;
        public bool Empty;
        public bool ReloadBlocked;
        public bool HasActiveBarbs;
        public int ActiveProbes;
        public int ActiveTargets;
        public bool Reactivating;
        public bool DriveStunActive;
        public bool FlashlightEnabled;
        public string Status;
        public string Detail;
    }

    public sealed class SmartTaserCanvasWidget : BaseWidget
    {
        /// <summary>
        /// Every layout coordinate is in these virtual units, and ToScreen maps them onto the
        /// parent's real bounds.
        /// </summary>
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;
        private const string UiFont = "Arial";
        /// <summary>
        /// Panel size at scale 1.0; Draw multiplies both values by the clamped scale.
        /// </summary>
        private const float BaseWidth = 360f;
        private const float BaseHeight = 174f;

        public SmartTaserCanvasWidget()
        {
            // The widget covers the whole virtual area, so the panel can be drawn anywhere that X
            // and Y put it.
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        public SmartTaserCanvasState State { get; set; }

        public override void Draw(Rage.Graphics g)
        {
            SmartTaserCanvasState state = State;
            if (state == null || !state.Visible) return;

            // Examples: Scale 120 gives 1.2, Scale 40 is raised to 0.6, and Scale 200 is capped at
            // 1.5.
            float scale = Math.Max(0.6f, Math.Min(1.5f, state.Scale / 100f));
            // Moves from the centre to the top-left corner; at scale 1 with X = 960, x = 960 - 180
            // = 780.
            float x = state.X - BaseWidth * scale / 2f;
            float y = state.Y - BaseHeight * scale / 2f;
            float w = BaseWidth * scale;
            float h = BaseHeight * scale;
            DrawBody(g, x, y, w, h, scale, state);

            // Placement hints are drawn just below the panel, at y + h + 10s.
            if (state.PlacementMode)
            {
                Text(g, "MOVE SMART TASER UI", x + 14f * scale, y + h + 10f * scale, 11f * scale, Color.FromArgb(240, 255, 220, 90), false);
                Text(g, "Use the GTA cursor / drag / wheel resize / Enter save", x + 150f * scale, y + h + 10f * scale, 9f * scale, Color.FromArgb(220, 170, 190, 210), false);
            }
        }

        /// <summary>
        /// Stacks a header, a charge meter at y+43s, a cartridge rail at y+90s and a row of pills
        /// at y+136s. Every offset is given in base units and multiplied by s.
        /// </summary>
        private void DrawBody(Rage.Graphics g, float x, float y, float w, float h, float s, SmartTaserCanvasState state)
        {
            Color accent = GetAccent(state);
            // The same hue as the accent at alpha 120, used for the thin underline beneath the
            // header.
            Color glow = Color.FromArgb(120, accent.R, accent.G, accent.B);

            Fill(g, x, y, w, h, Color.FromArgb(232, 4, 7, 12));
            Stroke(g, R(x, y, w, h), Color.FromArgb(210, 34, 42, 54), 2f);
            Stroke(g, R(x + 7f * s, y + 7f * s, w - 14f * s, h - 14f * s), Color.FromArgb(96, 120, 132, 145), 1f);
            Fill(g, x, y, w, 29f * s, Color.FromArgb(246, 8, 12, 18));
            Fill(g, x + 15f * s, y + 29f * s, w - 30f * s, 2f * s, glow);

            Text(g, "SMART", x + 16f * s, y + 8f * s, 12f * s, Color.FromArgb(235, 210, 220, 232), false);
            Text(g, "TASER", x + 66f * s, y + 8f * s, 12f * s, Color.FromArgb(245, 255, 210, 70), false);
            // A null or whitespace Status shows as ARMED.
            Text(g, Safe(state.Status, "ARMED"), x + w - 86f * s, y + 9f * s, 9f * s, accent, false);

            float chargeX = x + 20f * s;
            float chargeY = y + 43f * s;
            float chargeW = w - 40f * s;
            float chargeH = 34f * s;
            DrawChargeMeter(g, chargeX, chargeY, chargeW, chargeH, s, state, accent);
            DrawCartridgeRail(g, x + 20f * s, y + 90f * s, w - 40f * s, 38f * s, s, state);

            float bottomY = y + 136f * s;
            // The probe count is clamped to zero or more and shown only while barbs are active;
            // otherwise the pill reads PROBES --.
            DrawPill(g, x + 18f * s, bottomY, 88f * s, 21f * s, state.HasActiveBarbs ? "PROBES " + Math.Max(0, state.ActiveProbes).ToString() : "PROBES --", state.HasActiveBarbs ? Color.FromArgb(245, 65, 170, 255) : Dim(), s);
            DrawPill(g, x + 114f * s, bottomY, 82f * s, 21f * s, state.FlashlightEnabled ? "LIGHT ON" : "LIGHT OFF", state.FlashlightEnabled ? Color.FromArgb(245, 255, 238, 150) : Dim(), s);
            // The widest pill spans 204s to 342s, which leaves the same 18s margin on the right as
            // on the left of the 360-unit panel.
            DrawPill(g, x + 204f * s, bottomY, 138f * s, 21f * s, Safe(state.Detail, "No barb connection"), state.HasActiveBarbs ? Color.FromArgb(245, 115, 220, 255) : Dim(), s);
        }

        private void DrawChargeMeter(Rage.Graphics g, float x, float y, float w, float h, float s, SmartTaserCanvasState state, Color accent)
        {
            Fill(g, x, y, w, h, Color.FromArgb(238, 1, 6, 8));
            Stroke(g, R(x, y, w, h), Color.FromArgb(150, 60, 74, 88), 1f);
            Stroke(g, R(x + 4f * s, y + 4f * s, w - 8f * s, h - 8f * s), Color.FromArgb(76, accent.R, accent.G, accent.B), 1f);

            // Clamps progress so that out-of-range values cannot overfill the bar or show over
            // 100%.
            float progress = Math.Max(0f, Math.Min(1f, state.ChargeProgress));
            // Inner width at scale 1 is 320 - 14 = 306, so progress 0.5 fills 153 units.
            float fillW = (w - 14f * s) * progress;
            // Skips drawing a fill that would be too small to see.
            if (fillW > 0.5f)
            {
                Fill(g, x + 7f * s, y + 7f * s, fillW, h - 14f * s, Color.FromArgb(130, accent.R, accent.G, accent.B));
            }

            // The bolt turns bright once progress reaches 0.98, and each colour gets its own
            // cached texture.
            DrawLargeBolt(g, x + 11f * s, y + 5f * s, 22f * s, 24f * s, progress >= 0.98f ? Color.FromArgb(255, 255, 220, 68) : Color.FromArgb(210, accent.R, accent.G, accent.B));
            // Empty takes priority over ReloadBlocked, so an empty unit never shows ARC CHARGING.
            string label = state.Empty ? "EMPTY" : state.ReloadBlocked ? "ARC CHARGING" : "ARC READY";
            Text(g, label, x + 44f * s, y + 8f * s, 13f * s, progress >= 0.98f && !state.Empty ? Color.FromArgb(245, 255, 230, 90) : accent, false);
            // Rounds a double, so 0.456 shows as 46%. Exact halves round to the even value, so
            // 0.125 shows as 12%.
            Text(g, Math.Round(progress * 100f).ToString("0") + "%", x + w - 46f * s, y + 9f * s, 10f * s, Color.FromArgb(230, 200, 220, 235), false);
        }

        private void DrawCartridgeRail(Rage.Graphics g, float x, float y, float w, float h, float s, SmartTaserCanvasState state)
        {
            Fill(g, x, y, w, h, Color.FromArgb(218, 6, 10, 15));
            Stroke(g, R(x, y, w, h), Color.FromArgb(130, 54, 64, 76), 1f);
            Text(g, "CARTRIDGES", x + 8f * s, y + 6f * s, 8.5f * s, Color.FromArgb(210, 150, 170, 190), false);
            // Both counts are clamped to zero or more for the text label only; the cells below use
            // their own limits.
            string countLabel = Math.Max(0, state.RemainingCartridges).ToString() + "/" + Math.Max(0, state.MaxCartridges).ToString();
            Text(g, countLabel, x + w - 41f * s, y + 6f * s, 9f * s, Color.FromArgb(235, 230, 238, 248), false);

            // Draws at least one cell and at most ten, even when MaxCartridges is zero, negative
            // or large.
            int count = Math.Max(1, Math.Min(10, state.MaxCartridges));
            float gap = 5f * s;
            float available = w - 94f * s;
            // At scale 1 the rail is 320 wide, leaving 226. Three cells give (226-10)/3 = 72,
            // capped at 28. Ten cells give (226-45)/10, about 18.1, which lies inside the 14 to 28
            // range.
            float cell = Math.Max(14f * s, Math.Min(28f * s, (available - (count - 1) * gap) / count));
            float startX = x + 82f * s;
            float cellY = y + 16f * s;
            for (int i = 0; i < count; i++)
            {
                // Cell i counts as loaded while i < RemainingCartridges. With 2 of 3 remaining,
                // cells 0 and 1 are lit, and Empty forces every cell to be unlit.
                bool loaded = i < state.RemainingCartridges && !state.Empty;
                DrawBoltCell(g, startX + i * (cell + gap), cellY, cell, 17f * s, loaded, s);
            }
            // A plus sign after the last cell shows that more cartridges exist than the ten drawn.
            if (state.MaxCartridges > count)
            {
                Text(g, "+", startX + count * (cell + gap), cellY - 1f * s, 12f * s, Color.FromArgb(225, 205, 218, 232), false);
            }
        }

        private void DrawBoltCell(Rage.Graphics g, float x, float y, float w, float h, bool loaded, float s)
        {
            Color border = loaded ? Color.FromArgb(205, 255, 210, 65) : Color.FromArgb(120, 95, 44, 44);
            Color bolt = loaded ? Color.FromArgb(230, 255, 223, 74) : Color.FromArgb(125, 95, 38, 38);
            Fill(g, x, y, w, h, Color.FromArgb(205, 10, 12, 15));
            Stroke(g, R(x, y, w, h), border, 1f);
            // The mini bolt starts 30% across and is 40% of the cell wide, which centres it
            // horizontally.
            DrawMiniBolt(g, x + w * 0.30f, y + 2f * s, w * 0.40f, h - 4f * s, bolt);
        }

        /// <summary>
        /// Enlarges the box without moving its centre: -0.18w + 1.36w/2 = 0.5w, and -0.10h +
        /// 1.20h/2 = 0.5h.
        /// </summary>
        private void DrawMiniBolt(Rage.Graphics g, float x, float y, float w, float h, Color color)
        {
            DrawBoltGraphic(g, x - w * 0.18f, y - h * 0.10f, w * 1.36f, h * 1.20f, color);
        }

        private void DrawLargeBolt(Rage.Graphics g, float x, float y, float w, float h, Color color)
        {
            // Enlarges the box around nearly the same centre: horizontally -0.12w + 0.62w = 0.5w,
            // vertically it ends up about 1% lower.
            DrawBoltGraphic(g, x - w * 0.12f, y - h * 0.08f, w * 1.24f, h * 1.18f, color);
        }

        /// <summary>
        /// Uses the cached or generated texture when one exists. If the texture is null or any
        /// exception occurs, it draws the rectangle fallback.
        /// </summary>
        private void DrawBoltGraphic(Rage.Graphics g, float x, float y, float w, float h, Color color)
        {
            try
            {
                Rage.Texture texture = GetBoltTexture(color);
                if (texture != null)
                {
                    g.DrawTexture(texture, ToScreen(x, y, w, h));
                    return;
                }
            }
            catch { }
            DrawFallbackAngularBolt(g, x, y, w, h, color);
        }

        private void DrawFallbackAngularBolt(Rage.Graphics g, float x, float y, float w, float h, Color color)
        {
            // t is a thickness unit of one ninth of the smaller side, never below 1 virtual unit;
            // the six bars step left and right to form a zigzag.
            float t = Math.Max(1f, Math.Min(w, h) / 9f);
            Fill(g, x + w * 0.36f, y + h * 0.02f, t * 3.3f, t * 1.5f, color);
            Fill(g, x + w * 0.25f, y + h * 0.18f, t * 4.1f, t * 1.5f, color);
            Fill(g, x + w * 0.34f, y + h * 0.34f, t * 3.9f, t * 1.5f, color);
            Fill(g, x + w * 0.43f, y + h * 0.50f, t * 3.0f, t * 1.5f, color);
            Fill(g, x + w * 0.29f, y + h * 0.66f, t * 3.5f, t * 1.5f, color);
            Fill(g, x + w * 0.18f, y + h * 0.82f, t * 2.3f, t * 1.4f, color);
        }

        /// <summary>
        /// Cached by ARGB integer. Null is cached when there is no images path or the PNG is
        /// missing after generation, so that colour uses the fallback for the rest of the process.
        /// An exception returns null without caching, so it is retried on the next draw.
        /// </summary>
        private static Rage.Texture GetBoltTexture(Color color)
        {
            try
            {
                int key = color.ToArgb();
                Rage.Texture texture;
                if (BoltTextureCache.TryGetValue(key, out texture)) return texture;

                string imagesPath = PatrolSuitePaths.RuntimeImagesPath;
                if (string.IsNullOrWhiteSpace(imagesPath))
                {
                    BoltTextureCache[key] = null;
                    return null;
                }
                string folder = System.IO.Path.Combine(imagesPath, "SmartTaser");
                Directory.CreateDirectory(folder);
                // The file name includes the key as 8 hex digits, so each colour has its own file,
                // and files already on disk are reused instead of regenerated.
                string path = System.IO.Path.Combine(folder, "generated_bolt_" + key.ToString("X8") + ".png");
                if (!File.Exists(path))
                {
                    GenerateBoltPng(path, color);
                }
                // If generation left no file, null is stored and returned.
                Rage.Texture loaded = File.Exists(path) ? Rage.Game.CreateTextureFromFile(path) : null;
                BoltTextureCache[key] = loaded;
                return loaded;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Renders into a 96x96 ARGB bitmap in this order: a shadow offset by (4,5), a
        /// gradient-filled bolt with an outline, then a translucent inner highlight. The result is
        /// saved as PNG to path.
        /// </summary>
        private static void GenerateBoltPng(string path, Color color)
        {
            using (Bitmap bitmap = new Bitmap(96, 96, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    PointF[] shadowPoints = Offset(BoltPoints(), 4f, 5f);
                    using (SolidBrush shadow = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
                    {
                        graphics.FillPolygon(shadow, shadowPoints);
                    }

                    using (System.Drawing.Drawing2D.GraphicsPath boltPath = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        boltPath.AddPolygon(BoltPoints());
                        // BoltPoints returns a new array on each call, so the path, the brush and
                        // the shadow each work on their own copy.
                        using (System.Drawing.Drawing2D.PathGradientBrush brush = new System.Drawing.Drawing2D.PathGradientBrush(BoltPoints()))
                        {
                            // Takes the alpha from the given colour for both the centre and the
                            // edges, so the colour's transparency carries into the texture.
                            brush.CenterColor = Color.FromArgb((int)color.A, 255, 245, 128);
                            brush.SurroundColors = new[] { Color.FromArgb((int)color.A, color.R, color.G, color.B) };
                            graphics.FillPath(brush, boltPath);
                        }
                        using (Pen outline = new Pen(Color.FromArgb(230, 255, 235, 90), 2f))
                        {
                            graphics.DrawPath(outline, boltPath);
                        }
                    }

                    PointF[] inner =
                    {
                        new PointF(48f, 7f),
                        new PointF(35f, 33f),
                        new PointF(52f, 33f),
                        new PointF(42f, 57f),
                        new PointF(58f, 41f),
                        new PointF(44f, 41f)
                    };
                    using (SolidBrush sparkle = new SolidBrush(Color.FromArgb(92, 255, 255, 210)))
                    {
                        graphics.FillPolygon(sparkle, inner);
                    }
                }
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// A seven-point bolt outline in the 96x96 pixel space of the generated bitmap.
        /// </summary>
        private static PointF[] BoltPoints()
        {
            return new[]
            {
                new PointF(54f, 4f),
                new PointF(27f, 40f),
                new PointF(47f, 40f),
                new PointF(31f, 92f),
                new PointF(72f, 34f),
                new PointF(49f, 34f),
                new PointF(67f, 4f)
            };
        }

        /// <summary>
        /// Returns a shifted copy and leaves the input array unchanged.
        /// </summary>
        private static PointF[] Offset(PointF[] points, float dx, float dy)
        {
            PointF[] result = new PointF[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                result[i] = new PointF(points[i].X + dx, points[i].Y + dy);
            }
            return result;
        }

        private void DrawPill(Rage.Graphics g, float x, float y, float w, float h, string text, Color color, float s)
        {
            Fill(g, x, y, w, h, Color.FromArgb(214, 7, 10, 15));
            Stroke(g, R(x, y, w, h), Color.FromArgb(90, color.R, color.G, color.B), 1f);
            // Centred text is anchored at the pill's middle, and a null or blank label shows as
            // --.
            Text(g, Safe(text, "--"), x + w / 2f, y + 5f * s, 8.4f * s, color, true);
        }

        /// <summary>
        /// Checked in priority order: null, then Empty, then any active state (reactivating, drive
        /// stun or barbs), then ReloadBlocked, then the default.
        /// </summary>
        private static Color GetAccent(SmartTaserCanvasState state)
        {
            if (state == null) return Color.FromArgb(245, 255, 210, 70);
            if (state.Empty) return Color.FromArgb(245, 245, 70, 70);
            if (state.Reactivating || state.DriveStunActive || state.HasActiveBarbs) return Color.FromArgb(245, 82, 178, 255);
            if (state.ReloadBlocked) return Color.FromArgb(245, 255, 176, 64);
            return Color.FromArgb(245, 255, 220, 72);
        }

        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            // With no parent, the full virtual space is used, so the mapping is an identity.
            RectangleF parent = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            float scaleX = parent.Width / (float)VirtualWidth;
            float scaleY = parent.Height / (float)VirtualHeight;
            // For a 1280x720 parent at the origin both factors are 2/3, so virtual x 780 maps to
            // 520.
            return new RectangleF(parent.X + x * scaleX, parent.Y + y * scaleY, w * scaleX, h * scaleY);
        }

        private PointF ToScreenPoint(float x, float y)
        {
            RectangleF parent = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            return new PointF(parent.X + x * (parent.Width / (float)VirtualWidth), parent.Y + y * (parent.Height / (float)VirtualHeight));
        }

        private void Fill(Rage.Graphics g, float x, float y, float w, float h, Color color)
        {
            g.DrawRectangle(ToScreen(x, y, w, h), color);
        }

        /// <summary>
        /// Draws four bars along the mapped rectangle's edges. Width is applied after mapping, so
        /// lines keep the same pixel thickness at any resolution.
        /// </summary>
        private void Stroke(Rage.Graphics g, RectangleF r, Color color, float width)
        {
            RectangleF s = ToScreen(r.X, r.Y, r.Width, r.Height);
            g.DrawRectangle(new RectangleF(s.X, s.Y, s.Width, width), color);
            g.DrawRectangle(new RectangleF(s.X, s.Bottom - width, s.Width, width), color);
            g.DrawRectangle(new RectangleF(s.X, s.Y, width, s.Height), color);
            g.DrawRectangle(new RectangleF(s.Right - width, s.Y, width, s.Height), color);
        }

        private void Text(Rage.Graphics g, string text, float x, float y, float size, Color color, bool centered)
        {
            TextWithFont(g, text, x, y, size, color, centered, UiFont);
        }

        private void TextWithFont(Rage.Graphics g, string text, float x, float y, float size, Color color, bool centered, string font)
        {
            RectangleF screen = Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : Parent.Bounds;
            // Scales by the smaller axis ratio so text is not stretched. For a 1280x1024 parent
            // the factor is min(0.667, 0.948), so size 12 becomes 8.
            float actualSize = size * Math.Min(screen.Width / (float)VirtualWidth, screen.Height / (float)VirtualHeight);
            PointF origin = ToScreenPoint(x, y);
            // A null or blank string is drawn as a single space.
            string safeText = Safe(text, " ");
            if (centered)
            {
                // Measures at the scaled size and shifts left by half the measured width, so x
                // becomes the centre of the text.
                SizeF measured = Rage.Graphics.MeasureText(safeText, font, actualSize);
                origin.X -= measured.Width / 2f;
            }
            g.DrawText(safeText, font, actualSize, origin, color, screen);
        }

        private RectangleF R(float x, float y, float w, float h)
        {
            return new RectangleF(x, y, w, h);
        }

        private static Color Dim()
        {
            return Color.FromArgb(220, 145, 165, 185);
        }

        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Static, so it is shared by all widget instances, and Dispose does not clear it.
        /// </summary>
        private static readonly Dictionary<int, Rage.Texture> BoltTextureCache = new Dictionary<int, Rage.Texture>();
    }
}
