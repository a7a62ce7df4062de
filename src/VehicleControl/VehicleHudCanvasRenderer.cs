/*
 * Draws a vehicle HUD through a RawCanvasUI canvas holding a single widget, built lazily on the
 * first Update, which then hands each new state object to that widget. Loading first creates the
 * UI folders and, if missing, a stylesheet file for Canvas.Load to read. Update, Hide and Dispose
 * catch all exceptions, and Update reports a failure as false. Dispose clears the references and
 * the loaded flag, so a later Update builds a fresh canvas.
 */
using System;
using System.IO;
using PatrolSuite.Core;
using RawCanvasUI;

namespace PatrolSuite.VehicleControl
{
    public sealed class VehicleHudCanvasRenderer : IDisposable
    {
        private Canvas _canvas;
        private VehicleHudCanvasWidget _widget;
        private bool _loaded;

        /// <summary>
        /// _loaded is set only after Load returns, so if any step throws, the next call retries the
        /// whole sequence with a new canvas and widget.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            string folderPath = PatrolSuitePaths.RawCanvasUiFolderPath;
            string texturesPath = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheetPath = PatrolSuitePaths.RawCanvasUiStylesheetPath;
            Directory.CreateDirectory(folderPath);
            Directory.CreateDirectory(texturesPath);
            // An existing stylesheet is left as it is; only a missing one is written, containing
            // an empty Stylesheet element.
            if (!File.Exists(stylesheetPath))
            {
                File.WriteAllText(stylesheetPath, "<Stylesheet />");
            }

            _canvas = new Canvas();
            _widget = new VehicleHudCanvasWidget();
            _canvas.Add(_widget);
            _canvas.Load(texturesPath, stylesheetPath);
            _loaded = true;
        }

        public bool Update(VehicleHudCanvasState state)
        {
            try
            {
                EnsureLoaded();
                if (_widget != null)
                {
                    _widget.State = state;
                    // A null state hides the widget instead of failing; otherwise visibility
                    // follows state.Visible.
                    _widget.IsVisible = state != null && state.Visible;
                }

                if (_canvas != null)
                {
                    _canvas.IsInteractive = false;
                }

                return true;
            }
            catch
            {
                // Any exception, including one thrown while loading, is reported as false instead
                // of being rethrown.
                return false;
            }
        }

        /// <summary>
        /// Never loads the canvas, so before the first Update, or after Dispose, it does nothing.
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
            catch
            {
            }
        }

        public void Dispose()
        {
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
            _loaded = false;
        }
    }
}
