/*
 * Builds a RawCanvasUI canvas holding one road-watch widget on first use, then pushes a plain
 * state object into that widget on each update. EnsureLoaded prepares the asset folders and
 * stylesheet, adds the widget and loads the canvas. Update calls it itself, so callers need no
 * separate setup step. The _loaded flag links the methods: Dispose clears it along with both
 * references, so a later Update builds a fresh canvas. RoadWatchCanvasState and
 * RoadWatchCanvasRead are mutable field bags handed to the widget.
 */
using RawCanvasUI;
using RawCanvasUI.Interfaces;
using System;
using System.IO;
using PatrolSuite.Core;

namespace PatrolSuite.HUD
{
    public sealed class RoadWatchCanvasRenderer : IDisposable
    {
        private Canvas _canvas;
        private RoadWatchCanvasWidget _widget;
        private bool _loaded;

        public void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            string folder = PatrolSuitePaths.RawCanvasUiFolderPath;
            string texturesDirectory = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheetPath = PatrolSuitePaths.RawCanvasUiStylesheetPath;
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // loads are harmless.
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(texturesDirectory);
            if (!File.Exists(stylesheetPath))
            {
                // Writes a minimal empty stylesheet so Load always has a file to read; an existing
                // file is never overwritten.
                File.WriteAllText(stylesheetPath, "<Stylesheet />");
            }

            _canvas = new Canvas();
            _widget = new RoadWatchCanvasWidget();
            // The widget is added before Load runs, so it is part of the canvas when loading
            // happens.
            _canvas.Add(_widget);
            _canvas.Load(texturesDirectory, stylesheetPath);
            // The flag is set only after every step succeeds; if any earlier call throws, the next
            // call starts over from the beginning.
            _loaded = true;
        }

        public void Update(RoadWatchCanvasState state)
        {
            EnsureLoaded();
            if (_widget != null)
            {
                _widget.State = state;
                // A null state hides the widget; it shows only when a state exists and its Visible
                // field is true.
                _widget.IsVisible = state != null && state.Visible;
            }

            if (_canvas != null)
            {
                // Input is switched off on every update, so the overlay stays non-interactive.
                _canvas.IsInteractive = false;
            }
        }

        public void Dispose()
        {
            // Any error from switching off input is swallowed, so the references and flag below
            // are still cleared.
            try
            {
                if (_canvas != null)
                {
                    _canvas.IsInteractive = false;
                }
            }
            catch
            {
            }

            _canvas = null;
            _widget = null;
            // Resetting the flag makes the next Update build a new canvas and widget.
            _loaded = false;
        }
    }

    public sealed class RoadWatchCanvasState
    {
        public bool Visible;
        public bool PlacementMode;
        public int X;
        public int Y;
        public int Scale;
        public string SystemStatus;
        public string StatusLine;
        public string DisplayStyle;
        public bool SeparateDisplays;
        public bool ShowRadarDisplay;
        public bool ShowPlateReaderDisplay;
        public bool ShowAlprDisplay;
        public string PlacementTarget;
        public bool CursorVisible;
        public int CursorX;
        public int CursorY;
        public int RadarX;
        public int RadarY;
        public int RadarScale;
        public int PlateReaderX;
        public int PlateReaderY;
        public int PlateReaderScale;
        public int AlprX;
        public int AlprY;
        public int AlprScale;
        public bool RadarEnabled;
        public bool RadarPowered;
        public bool RadarTransmitting;
        public bool RadarAutoLock;
        public bool RadarFrontAntenna;
        public bool RadarClosingMode;
        public string RadarMode;
        public string RadarStatus;
        public string RadarSpeedUnit;
        public string TargetSpeed;
        public string PatrolSpeed;
        public string LockSpeed;
        public string FastSpeed;
        public bool RadarSameMode;
        public bool RadarLocked;
        public bool RadarFastTarget;
        public bool RadarFastLocked;
        public bool PlateReaderActive;
        public string PlateText;
        public int PlateStyle;
        public string PlateSource;
        public bool AlprEnabled;
        public bool AlprActive;
        /// <summary>
        /// Starts as an empty list rather than null, so a fresh state has no recent reads.
        /// </summary>
        public System.Collections.Generic.List<RoadWatchCanvasRead> RecentReads =
            new System.Collections.Generic.List<RoadWatchCanvasRead>();
    }

    public sealed class RoadWatchCanvasRead
    {
        public string Plate;
        public string Camera;
        public string Flag;
        public string Age;
        public bool Selected;
    }
}
