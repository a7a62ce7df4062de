using System.Windows.Forms;
using Rage;

namespace PatrolSuite.HUD
{
    /// <summary>
    /// One frame of a display placement editor, as AlprController's works: drag the display with
    /// the mouse, arrow keys nudge it (Shift for larger steps), the mouse wheel resizes it, and
    /// Enter, Backspace or Esc end the editor.
    /// </summary>
    internal sealed class PlacementEditorInput
    {
        private bool _dragging;
        private int _dragOffsetX;
        private int _dragOffsetY;
        private bool _leftMouseWasDown;

        /// <summary>Forgets any drag; a button already held when the editor starts is not a new press.</summary>
        public void Reset()
        {
            _dragging = false;
            _leftMouseWasDown = RoadWatchController.IsLeftMouseDown();
        }

        /// <summary>
        /// Reads the input for a display at the given bounds: how far to move it and by how many
        /// scale points to resize it. Returns true on the frame the editor ends.
        /// </summary>
        public bool Read(int left, int top, int width, int height, out int dx, out int dy, out int resize)
        {
            AlprController.ApplyPlacementControlLock();

            int mouseX, mouseY;
            bool hasMouse = RoadWatchController.TryGetWindowMousePosition(out mouseX, out mouseY);
            bool leftDown = RoadWatchController.IsLeftMouseDown();
            if (leftDown && !_leftMouseWasDown)
            {
                _dragging = hasMouse && RoadWatchController.IsPointInside(mouseX, mouseY, left, top, width, height);
                _dragOffsetX = mouseX - left;
                _dragOffsetY = mouseY - top;
            }

            if (!leftDown) _dragging = false;
            _leftMouseWasDown = leftDown;

            dx = _dragging && hasMouse ? mouseX - _dragOffsetX - left : 0;
            dy = _dragging && hasMouse ? mouseY - _dragOffsetY - top : 0;
            int step = Game.IsKeyDownRightNow(Keys.LShiftKey) || Game.IsKeyDownRightNow(Keys.RShiftKey) ? 12 : 3;
            if (Game.IsKeyDownRightNow(Keys.Left)) dx -= step;
            if (Game.IsKeyDownRightNow(Keys.Right)) dx += step;
            if (Game.IsKeyDownRightNow(Keys.Up)) dy -= step;
            if (Game.IsKeyDownRightNow(Keys.Down)) dy += step;
            int wheel = Game.GetMouseWheelDelta();
            resize = wheel > 0 ? 5 : wheel < 0 ? -5 : 0;

            bool done = Game.IsKeyDown(Keys.Return) || Game.IsKeyDown(Keys.Back) || Game.IsKeyDown(Keys.Escape);
            if (done) _dragging = false;
            return done;
        }
    }
}
