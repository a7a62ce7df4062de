/*
 * Turns configured key bindings into press checks read from the game's live keyboard state.
 * WasMainMenuPressed reads the main menu binding from the shared config on every call and
 * remembers the previous down state, so it reports a press once, on the call where the combo goes
 * down. IsKeyComboDown is static so other code can test its own bindings without that tracking.
 */
using Rage;
using System.Windows.Forms;

namespace PatrolSuite.Core
{
    public sealed class InputManager
    {
        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Down state from the previous call; without it a held combo would report a press on every
        /// call.
        /// </summary>
        private bool _mainMenuWasDown;

        public InputManager(PatrolSuiteContext context)
        {
            _context = context;
        }

        public bool WasMainMenuPressed()
        {
            Keys key = _context.Config.General.OpenMainMenuKey;
            Keys modifier = _context.Config.General.OpenMainMenuModifierKey;

            bool isDown = IsKeyComboDown(key, modifier);
            // Edge detection: holding the combo across three calls yields true, false, false.
            bool result = isDown && !_mainMenuWasDown;
            _mainMenuWasDown = isDown;
            return result;
        }

        public static bool IsKeyComboDown(Keys key, Keys modifier)
        {
            if (key == Keys.None)
                return false;

            // With no modifier bound, any held Ctrl, Shift or Alt blocks the match, so a plain F5
            // binding does not fire on Ctrl+F5; with a modifier bound, extra modifiers are not
            // checked.
            if (modifier == Keys.None)
            {
                if (IsAnyModifierDown())
                    return false;
            }
            else if (!Game.IsKeyDownRightNow(modifier))
            {
                return false;
            }

            return Game.IsKeyDownRightNow(key);
        }


        private static bool IsAnyModifierDown()
        {
            return Game.IsKeyDownRightNow(Keys.LControlKey)
                || Game.IsKeyDownRightNow(Keys.RControlKey)
                || Game.IsKeyDownRightNow(Keys.ControlKey)
                || Game.IsKeyDownRightNow(Keys.LShiftKey)
                || Game.IsKeyDownRightNow(Keys.RShiftKey)
                || Game.IsKeyDownRightNow(Keys.ShiftKey)
                || Game.IsKeyDownRightNow(Keys.LMenu)
                || Game.IsKeyDownRightNow(Keys.RMenu)
                || Game.IsKeyDownRightNow(Keys.Menu);
        }
    }
}
