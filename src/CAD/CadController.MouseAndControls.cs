/*
 * Holds the CAD controller's shared helpers: naming vehicles for AlprHitRecord hits, text
 * fallbacks, mouse and game-control handling, and small data holders for callouts, pause-computer
 * rows, colour palettes and report choices. A vehicle name is found by trying the live game
 * entity, then the name stored on the hit, then a cached vehicle record, and otherwise "Unknown
 * Vehicle". The input helpers read the left button from several sources and map the Windows cursor
 * into a fixed 1920x1080 space, so hit tests with IsPointInside use the same coordinates at any
 * window size. Native calls are wrapped in empty catches, so a failing native returns a neutral
 * value instead of throwing, and the cursor and disable helpers only affect the current frame, so
 * callers repeat them every frame.
 */
using PatrolSuite.Data;
using PatrolSuite.Core;
using PatrolSuite.Providers;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;
using RAGENativeUI;
using RAGENativeUI.Elements;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Plain holder for one callout's details, all kept as strings ready for display; Available
        /// marks whether the rest was filled in.
        /// </summary>
        private sealed class ActiveCalloutSnapshot
        {
            public bool Available;
            public string Name;
            public string Status;
            public string Source;
            public string Location;
            public string Area;
            public string Priority;
            public string Agency;
            public string Distance;
            public string Description;
            public string Advisory;
            public string Unit;
        }

        /// <summary>
        /// The seven tab captions of the pause-menu computer.
        /// </summary>
        private static readonly string[] PauseComputerTabs = new string[]
        {
            "DASHBOARD",
            "PED RECORDS",
            "VEHICLE RECORDS",
            "FIREARM RECORDS",
            "REPORTS",
            "TRAFFIC STOP",
            "SYSTEM"
        };

        /// <summary>
        /// One display row of the pause computer: a label, its value, a hint, and an Action string.
        /// </summary>
        private sealed class PauseComputerRow
        {
            public string Label;
            public string Value;
            public string Hint;
            public string Action;
        }

        /// <summary>
        /// Six RGB colour triples held as separate ints; the constructor takes them in the same
        /// order as the fields.
        /// </summary>
        private struct CadPalette
        {
            public int HeaderR;
            public int HeaderG;
            public int HeaderB;
            public int SidebarR;
            public int SidebarG;
            public int SidebarB;
            public int PanelR;
            public int PanelG;
            public int PanelB;
            public int SelectedR;
            public int SelectedG;
            public int SelectedB;
            public int AccentR;
            public int AccentG;
            public int AccentB;
            public int AccentTextR;
            public int AccentTextG;
            public int AccentTextB;

            public CadPalette(
                int headerR, int headerG, int headerB,
                int sidebarR, int sidebarG, int sidebarB,
                int panelR, int panelG, int panelB,
                int selectedR, int selectedG, int selectedB,
                int accentR, int accentG, int accentB,
                int accentTextR, int accentTextG, int accentTextB)
            {
                HeaderR = headerR;
                HeaderG = headerG;
                HeaderB = headerB;
                SidebarR = sidebarR;
                SidebarG = sidebarG;
                SidebarB = sidebarB;
                PanelR = panelR;
                PanelG = panelG;
                PanelB = panelB;
                SelectedR = selectedR;
                SelectedG = selectedG;
                SelectedB = selectedB;
                AccentR = accentR;
                AccentG = accentG;
                AccentB = accentB;
                AccentTextR = accentTextR;
                AccentTextG = accentTextG;
                AccentTextB = accentTextB;
            }
        }

        /// <summary>
        /// One report choice: a Key, the label before decoration, the text shown, and a Count.
        /// </summary>
        private sealed class ReportSelectionEntry
        {
            public string Key;
            public string BaseLabel;
            public string Display;
            public int Count;
        }

        /// <summary>
        /// Returns the first usable name from a chain of sources and never returns null; a null hit
        /// gives "Unknown Vehicle" at once.
        /// </summary>
        private string GetVehicleDisplayName(AlprHitRecord hit)
        {
            if (hit == null)
                return "Unknown Vehicle";

            string rageName = TryGetVehicleDisplayName(hit.Vehicle);
            if (!string.IsNullOrWhiteSpace(rageName))
                return rageName;

            // The stored name is skipped when it is the literal text "Rage.Model" or any
            // placeholder that IsUnknownText recognises, so the cached record gets a chance.
            if (!string.IsNullOrWhiteSpace(hit.VehicleName) &&
                !hit.VehicleName.Equals("Rage.Model", StringComparison.OrdinalIgnoreCase) &&
                !IsUnknownText(hit.VehicleName))
                return hit.VehicleName;

            // Exceptions from the cache lookup are swallowed so that a failed lookup still falls
            // through to the default name.
            try
            {
                CompuProVehicleRecord record = FindCachedVehicleRecord(hit.Plate);
                if (record != null && !string.IsNullOrWhiteSpace(record.Model) && !IsUnknownText(record.Model))
                    return record.Model;
            }
            catch
            {
            }

            return "Unknown Vehicle";
        }

        /// <summary>
        /// Returns null, not a placeholder, when the entity is gone or the natives fail or find
        /// nothing, so the caller can try other sources.
        /// </summary>
        private static string TryGetVehicleDisplayName(Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle))
                return null;

            try
            {
                uint modelHash = vehicle.Model.Hash;
                string displayName = NativeFunction.Natives.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL<string>(modelHash);
                if (!string.IsNullOrWhiteSpace(displayName) &&
                    !displayName.Equals("CARNOTFOUND", StringComparison.OrdinalIgnoreCase))
                {
                    // The display name is used as a text-label key; a result of "NULL" means no
                    // text exists for it, and the raw key is then tidied by FormatModelName.
                    string labelName = NativeFunction.Natives.GET_LABEL_TEXT<string>(displayName);
                    if (!string.IsNullOrWhiteSpace(labelName) &&
                        !labelName.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                        return labelName;

                    return FormatModelName(displayName);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns underscores into spaces, lowercases, then capitalises the first letter after each
        /// space or hyphen, for example "POLICE_CAR2" becomes "Police Car2". Blank input gives
        /// "Unknown Vehicle".
        /// </summary>
        private static string FormatModelName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "Unknown Vehicle";

            text = text.Trim().Replace('_', ' ').ToLowerInvariant();
            char[] chars = text.ToCharArray();

            bool capitalizeNext = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsWhiteSpace(chars[i]) || chars[i] == '-')
                {
                    capitalizeNext = true;
                    continue;
                }

                if (capitalizeNext)
                {
                    chars[i] = char.ToUpperInvariant(chars[i]);
                    capitalizeNext = false;
                }
            }

            return new string(chars);
        }
        /// <summary>
        /// Blank or whitespace text becomes "Unknown"; any other text is returned exactly as given,
        /// untrimmed.
        /// </summary>
        private static string SafeText(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? "Unknown" : text;
        }

        /// <summary>
        /// Blank text and the listed placeholders, matched case-insensitively after trimming, count
        /// as unknown, as does any text containing "No lookup" anywhere.
        /// </summary>
        private static bool IsUnknownText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;

            string trimmed = text.Trim();
            return trimmed.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("Unknown Owner", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("Unknown Vehicle", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("Unknown Weapon", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("No lookup", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.IndexOf("No lookup", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        
        /// <summary>
        /// Cuts long text so that the result, with "..." added, is exactly maxLength characters;
        /// for example ("Downtown Vinewood", 10) gives "Downtow...". Blank text gives "Unknown".
        /// </summary>
        private static string Shorten(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "Unknown";

            if (text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Checks three sources in turn and returns true as soon as one reports pressed; a source
        /// that throws is skipped, and the last one decides the result, with false if it also
        /// throws.
        /// </summary>
        private static bool IsLeftMouseDown()
        {
            try
            {
                if (Game.IsKeyDownRightNow(Keys.LButton))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Disabled-control queries still report presses while the control is blocked,
                // which matters because the CAD disables these controls itself.
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 237))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 24);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads a disabled control's normalised value in group 0, giving 0 if the native throws.
        /// </summary>
        private static float ReadDisabledAxis(int control)
        {
            try
            {
                return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, control);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Shows the cursor and blocks the same four controls as ApplyCadMouseFrame plus seven
        /// more, all for this frame only.
        /// </summary>
        private static void ApplyCadPlacementControlLock()
        {
            ApplyNativeCursorFrame();

            DisableControl(1);
            DisableControl(2);
            DisableControl(24);
            DisableControl(25);
            DisableControl(237);
            DisableControl(238);
            DisableControl(68);
            DisableControl(69);
            DisableControl(70);
            DisableControl(91);
            DisableControl(92);
        }

        /// <summary>
        /// Two independent native pairs set the cursor; each has its own catch, so one failing does
        /// not stop the other.
        /// </summary>
        private static void ApplyNativeCursorFrame()
        {
            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_STYLE(1);
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.SET_MOUSE_CURSOR_ACTIVE_THIS_FRAME();
                NativeFunction.Natives.SET_MOUSE_CURSOR_SPRITE(1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lighter per-frame lock: shows the cursor and blocks four controls in group 0.
        /// </summary>
        private static void ApplyCadMouseFrame()
        {
            ApplyNativeCursorFrame();

            DisableControl(1);
            DisableControl(2);
            DisableControl(24);
            DisableControl(25);
        }

        /// <summary>
        /// Per-frame block of a fixed list of gameplay controls in group 0 while the pause computer
        /// is shown.
        /// </summary>
        private static void DisablePauseComputerGameplayControls()
        {
            DisableControl(1);
            DisableControl(2);
            DisableControl(21);
            DisableControl(22);
            DisableControl(23);
            DisableControl(24);
            DisableControl(25);
            DisableControl(37);
            DisableControl(44);
            DisableControl(45);
            DisableControl(59);
            DisableControl(60);
            DisableControl(63);
            DisableControl(64);
            DisableControl(68);
            DisableControl(69);
            DisableControl(70);
            DisableControl(71);
            DisableControl(72);
            DisableControl(75);
            DisableControl(76);
            DisableControl(91);
            DisableControl(92);
            DisableControl(140);
            DisableControl(141);
            DisableControl(142);
            DisableControl(143);
            DisableControl(257);
            DisableControl(261);
            DisableControl(262);
            DisableControl(263);
            DisableControl(264);
        }
        /// <summary>
        /// Blocks every control id in groups 0, 1 and 2, which comes to 1080 native calls per
        /// frame.
        /// </summary>
        private static void DisableAllGameplayControls()
        {
            DisableControlGroup(0);
            DisableControlGroup(1);
            DisableControlGroup(2);
        }

        /// <summary>
        /// Loops ids 0 to 359 inclusive; because the catch sits outside the loop, one throwing call
        /// leaves the remaining ids of that group enabled.
        /// </summary>
        private static void DisableControlGroup(int group)
        {
            try
            {
                for (int control = 0; control <= 359; control++)
                {
                    NativeFunction.Natives.DISABLE_CONTROL_ACTION(group, control, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks one control in group 0 only, for the current frame, ignoring native failures.
        /// </summary>
        private static void DisableControl(int control)
        {
            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, control, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the cursor from the foreground window's client area onto a 1920x1080 grid; for
        /// example, with a 1280x720 client, a cursor at (640, 360) gives (960, 540). Both outputs
        /// stay 0 and the result is false if any Win32 step fails or the client area has no size.
        /// </summary>
        private static bool TryGetWindowMousePosition(out int x, out int y)
        {
            x = 0;
            y = 0;

            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero)
                {
                    return false;
                }

                POINT point;
                if (!GetCursorPos(out point))
                {
                    return false;
                }

                if (!ScreenToClient(window, ref point))
                {
                    return false;
                }

                RECT clientRect;
                if (!GetClientRect(window, out clientRect))
                {
                    return false;
                }

                int clientWidth = clientRect.Right - clientRect.Left;
                int clientHeight = clientRect.Bottom - clientRect.Top;

                if (clientWidth <= 0 || clientHeight <= 0)
                {
                    return false;
                }

                // Clamping keeps a cursor outside the client area, which gives negative or
                // oversize client coordinates, on the grid's edge.
                x = Clamp((int)Math.Round(point.X * (1920.0 / clientWidth)), 0, 1919);
                y = Clamp((int)Math.Round(point.Y * (1080.0 / clientHeight)), 0, 1079);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Edges are inclusive, so a box at left 10 and width 100 accepts x from 10 to 110.
        /// </summary>
        private static bool IsPointInside(int pointX, int pointY, int left, int top, int width, int height)
        {
            return pointX >= left &&
                   pointX <= left + width &&
                   pointY >= top &&
                   pointY <= top + height;
        }

        /// <summary>
        /// Returns min when value is below it, max when value is above it, and otherwise the value
        /// itself.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }
    }
}
