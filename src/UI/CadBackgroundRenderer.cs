/*
 * Draws the backdrop behind the CAD screen. When an image is present it becomes a coarse 30 by 17
 * mosaic sampled from that image; otherwise a plain two-layer panel is drawn. Draw clamps the
 * opacity, then calls EnsureLoaded. EnsureLoaded uses FindBackgroundPath to pick an image and
 * rebuilds the cached cell list only when the path or the file's write time changes, or when the
 * cache is empty. Cells keep the rectangle passed on the call that built them, so a later Draw
 * with a different rectangle reuses the old positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PatrolSuite.Core;

namespace PatrolSuite.UI
{
    public sealed class CadBackgroundRenderer
    {
        private const int Columns = 30;
        private const int Rows = 17;

        private readonly List<BackgroundCell> _cells = new List<BackgroundCell>();
        private string _loadedPath;
        private DateTime _loadedWriteTime;
        private bool _loadAttempted;

        public void Draw(float left, float top, float width, float height, bool enabled, int opacity)
        {
            // Opacity is capped at 90, so 120 becomes 90. Zero or negative skips the image and
            // shows the default panel.
            opacity = Clamp(opacity, 0, 90);
            if (!enabled || opacity <= 0)
            {
                DrawDefaultBackdrop(left, top, width, height);
                return;
            }

            EnsureLoaded(left, top, width, height);
            // The cache is empty when there is no image, when loading threw, or when the bitmap
            // had no size.
            if (_cells.Count == 0)
            {
                DrawDefaultBackdrop(left, top, width, height);
                return;
            }

            for (int i = 0; i < _cells.Count; i++)
            {
                BackgroundCell cell = _cells[i];
                TerminalRenderer.DrawRect(cell.X, cell.Y, cell.Width, cell.Height, cell.R, cell.G, cell.B, opacity);
            }

            // Half-transparent dark layer (alpha 122) drawn over the whole area to tint the
            // mosaic. As elsewhere here, DrawRect receives centre points.
            TerminalRenderer.DrawRect(left + (width / 2.0f), top + (height / 2.0f), width, height, 2, 8, 15, 122);
        }

        /// <summary>
        /// Scans the folder again on each call instead of reading the cached path, and reports
        /// "Default" when nothing is found.
        /// </summary>
        public string GetActiveBackgroundName()
        {
            string path = FindBackgroundPath();
            return string.IsNullOrEmpty(path) ? "Default" : Path.GetFileName(path);
        }

        private void EnsureLoaded(float left, float top, float width, float height)
        {
            string path = FindBackgroundPath();
            // Without an image the cache is cleared so Draw falls back to the default panel.
            if (string.IsNullOrEmpty(path))
            {
                _cells.Clear();
                _loadedPath = null;
                _loadAttempted = true;
                return;
            }

            // If the timestamp can't be read it stays MinValue, and only a path change will then
            // force a reload.
            DateTime writeTime = DateTime.MinValue;
            try { writeTime = File.GetLastWriteTimeUtc(path); }
            catch { }

            // The cache is reused only for the same path (case-insensitive) and timestamp with
            // cells present. An empty cache is therefore retried on every call.
            if (_loadAttempted && string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase) && _loadedWriteTime == writeTime && _cells.Count > 0)
            {
                return;
            }

            _loadAttempted = true;
            _loadedPath = path;
            _loadedWriteTime = writeTime;
            _cells.Clear();

            try
            {
                using (Bitmap bitmap = new Bitmap(path))
                {
                    if (bitmap.Width <= 0 || bitmap.Height <= 0)
                    {
                        return;
                    }

                    // Example: a width of 0.6 gives a cell width of 0.02.
                    float cellWidth = width / Columns;
                    float cellHeight = height / Rows;
                    for (int row = 0; row < Rows; row++)
                    {
                        for (int column = 0; column < Columns; column++)
                        {
                            // Each sample is taken at the centre of its cell. For a 1920-wide
                            // image, column 0 samples x=32 and column 29 samples x=1888. The clamp
                            // keeps rounding inside tiny images.
                            int sampleX = Clamp((int)Math.Round(((column + 0.5f) * bitmap.Width) / Columns), 0, bitmap.Width - 1);
                            int sampleY = Clamp((int)Math.Round(((row + 0.5f) * bitmap.Height) / Rows), 0, bitmap.Height - 1);
                            Color color = bitmap.GetPixel(sampleX, sampleY);
                            // X and Y are cell centres. The extra 0.001 makes neighbouring cells
                            // overlap slightly so no hairline gaps appear.
                            _cells.Add(new BackgroundCell
                            {
                                X = left + (column * cellWidth) + (cellWidth / 2.0f),
                                Y = top + (row * cellHeight) + (cellHeight / 2.0f),
                                Width = cellWidth + 0.001f,
                                Height = cellHeight + 0.001f,
                                R = color.R,
                                G = color.G,
                                B = color.B
                            });
                        }
                    }
                }
            }
            catch
            {
                // Any failure to read the image leaves no cells, so the default panel is drawn.
                _cells.Clear();
            }
        }

        private static void DrawDefaultBackdrop(float left, float top, float width, float height)
        {
            // An almost opaque outer layer, with a lighter inner layer inset by 0.020 and 0.030.
            TerminalRenderer.DrawRect(left + (width / 2.0f), top + (height / 2.0f), width, height, 3, 10, 18, 235);
            TerminalRenderer.DrawRect(left + (width / 2.0f), top + (height / 2.0f), width - 0.020f, height - 0.030f, 5, 15, 25, 175);
        }

        private static string FindBackgroundPath()
        {
            try
            {
                string folder = PatrolSuitePaths.CadBackgroundFolderPath;
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    return null;
                }

                // These fixed names are checked first, in order, and the first one that exists
                // wins.
                string[] preferred = new string[] { "background.png", "background.jpg", "background.jpeg", "cad.png", "cad.jpg", "cad.jpeg" };
                for (int i = 0; i < preferred.Length; i++)
                {
                    string candidate = Path.Combine(folder, preferred[i]);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }

                // Otherwise the first png, jpg or jpeg file is used, compared case-insensitively.
                // Directory.GetFiles does not guarantee the order of the files.
                string[] files = Directory.GetFiles(folder);
                for (int i = 0; i < files.Length; i++)
                {
                    string ext = Path.GetExtension(files[i]);
                    if (ext != null && (ext.Equals(".png", StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                    {
                        return files[i];
                    }
                }
            }
            catch
            {
            }

            // Reached for a missing folder, for no matching file, or for any exception thrown
            // while searching.
            return null;
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// One mosaic tile: its centre and size in draw coordinates, plus the red, green and blue
        /// values (0 to 255) of its sampled pixel.
        /// </summary>
        private sealed class BackgroundCell
        {
            public float X;
            public float Y;
            public float Width;
            public float Height;
            public int R;
            public int G;
            public int B;
        }
    }
}
