/*
 * Builds the RawCanvas canvas and its one CompuPro widget lazily and pushes CompuProCanvasState
 * objects into them. Update and SetVisible(true) call EnsureLoaded first, while HideNow and
 * Dispose only touch objects that already exist. The canvas takes input only when the state is
 * visible and not in placement mode.
 */
using System;
using System.IO;
using RawCanvasUI;
using PatrolSuite.Core;

namespace PatrolSuite.CompuPro.RawCanvas
{
    /// <summary>
    /// Owns the RawCanvas runtime.
    /// </summary>
    public sealed class CompuProCanvasRenderer : IDisposable
    {
        private Canvas _canvas;
        private CompuProCanvasWidget _widget;
        /// <summary>
        /// Set only after every loading step succeeds, so a throw leaves it false and the next call
        /// retries; Dispose clears it to allow a rebuild.
        /// </summary>
        private bool _loaded;

        public void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            string folder = PatrolSuitePaths.RawCanvasUiFolderPath;
            string textures = PatrolSuitePaths.RawCanvasUiTexturesPath;
            string stylesheet = PatrolSuitePaths.RawCanvasUiStylesheetPath;

            // Folders and a minimal stylesheet are created before Load; an existing stylesheet is
            // never overwritten.
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(textures);

            if (!File.Exists(stylesheet))
            {
                File.WriteAllText(stylesheet, "<Stylesheet />");
            }

            _canvas = new Canvas();
            _widget = new CompuProCanvasWidget();
            _canvas.Add(_widget);
            _canvas.Load(textures, stylesheet);
            _loaded = true;
        }

        public void Update(CompuProCanvasState state)
        {
            EnsureLoaded();

            if (_widget != null)
            {
                _widget.State = state;
                // A null state hides the widget; Visible true with PlacementMode true shows it but
                // leaves the canvas non-interactive.
                _widget.IsVisible = state != null && state.Visible;
            }

            if (_canvas != null)
            {
                _canvas.IsInteractive = state != null && state.Visible && !state.PlacementMode;
            }
        }

        public void SetVisible(bool visible)
        {
            // Hiding never loads the runtime.
            if (!visible)
            {
                HideNow();
                return;
            }

            EnsureLoaded();

            if (_widget != null)
            {
                _widget.IsVisible = true;
            }

            if (_canvas != null)
            {
                _canvas.IsInteractive = true;
            }
        }

        /// <summary>
        /// Immediately detaches CompuPro from the RawCanvas input/render pass.
        /// </summary>
        public void HideNow()
        {
            try
            {
                if (_canvas != null)
                {
                    _canvas.IsInteractive = false;
                }

                if (_widget != null)
                {
                    // An existing state object is changed in place, so any other holder of that
                    // reference also sees these three flags cleared.
                    CompuProCanvasState hidden = _widget.State ?? new CompuProCanvasState();
                    hidden.Visible = false;
                    hidden.PlacementMode = false;
                    hidden.IsTextInputActive = false;

                    _widget.State = hidden;
                    _widget.IsVisible = false;
                    _widget.UpdateBounds();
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

            // Dropping the references lets a later EnsureLoaded build fresh ones.
            _canvas = null;
            _widget = null;
            _loaded = false;
        }
    }
}
