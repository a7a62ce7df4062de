/*
 * Runs the CompuPro pause computer: it opens the shell, runs it each frame, carries out the action
 * of a selected row, switches tabs and keeps the row selection valid. It also builds the shell's
 * row objects, draws rectangles and text in virtual-pixel coordinates, and manages a pool of
 * RAGENativeUI menus with their status summaries. OpenPauseComputerMenu resets the tab and row to
 * the dashboard, closes any open menus and captures input. After that, ProcessPauseComputerMenu
 * runs once per frame: it fetches rows, clamps the selection, handles input, then either closes or
 * draws. The tab and row indexes, _activePage, the key edge flags and _pauseActiveMenu are shared
 * across these calls. The menus only exist after EnsurePauseComputerMenus has run, and the refresh
 * methods return early while a menu is still null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.CompuPro.RawCanvas;
using PatrolSuite.Providers.Records;
using Rage;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Carries out the action string of a selected shell row. Fixed names are matched in the
        /// switch. Names with a prefix, such as "PriorCitation:", carry an argument after the colon
        /// and are handled in the default branch. Search and open actions run first and then switch
        /// to the tab that shows their result.
        /// </summary>
        private void ExecutePauseComputerRow(PauseComputerRow row)
        {
            // Header and Info rows only display data, so selecting them does nothing, and neither
            // does a null row or a blank action.
            if (row == null || string.IsNullOrWhiteSpace(row.Action) || row.Action == "Header" || row.Action == "Info")
            {
                return;
            }

            // The case labels are exact, case-sensitive matches, so "close" would not hit "Close";
            // it would fall to the default branch, match no prefix and be ignored.
            switch (row.Action)
            {
                case "Close":
                    Close();
                    break;
                case "Refresh":
                    _lastCadStatus = "Pause dashboard refreshed.";
                    SetPauseComputerTab(0);
                    break;
                case "CyclePalette":
                    CycleCadColorPalette();
                    // The palette is saved right after it cycles. The status text reads the new
                    // name back from config and normalizes it, so it reports what was actually
                    // stored.
                    SaveCadConfigQuietly();
                    _lastCadStatus = "CompuPro palette set to " + NormalizeCadPaletteName(_context.Config.PatrolLinkCad.CadColorPalette) + ".";
                    break;
                case "EditAgency":
                    // Each edit opens keyboard input with a field key, the current config value, a
                    // length limit and a prompt. The limits differ by field: 48 for the agency
                    // title, 18 for the badge, 28 for rank and callsign, 36 for department.
                    BeginPauseKeyboardInput("AgencyTitle", _context.Config.PatrolLinkCad.CadAgencyTitle, 48, "Edit the agency title shown in CompuPro.");
                    break;
                case "EditBadge":
                    BeginPauseKeyboardInput("Badge", _context.Config.PatrolLinkCad.OfficerBadgeNumber, 18, "Edit the officer badge number shown in CompuPro.");
                    break;
                case "EditRank":
                    BeginPauseKeyboardInput("Rank", _context.Config.PatrolLinkCad.OfficerRank, 28, "Edit the officer rank shown in CompuPro.");
                    break;
                case "EditCallsign":
                    BeginPauseKeyboardInput("Callsign", _context.Config.PatrolLinkCad.OfficerCallsign, 28, "Edit the officer callsign shown in CompuPro.");
                    break;
                case "EditDepartment":
                    BeginPauseKeyboardInput("Department", _context.Config.PatrolLinkCad.OfficerDepartment, 36, "Edit the officer department shown in CompuPro.");
                    break;
                // The tab numbers index into PauseComputerTabs. Dashboard is 0, Ped is 1, Vehicle
                // 2, Firearm 3, Reports 4 and Traffic 5.
                case "Tab:Dashboard":
                    SetPauseComputerTab(0);
                    break;
                case "Tab:Ped":
                    SetPauseComputerTab(1);
                    break;
                // Priors has no tab of its own and opens the same tab as Ped, index 1.
                case "Tab:Priors":
                    SetPauseComputerTab(1);
                    break;
                case "Tab:Vehicle":
                    SetPauseComputerTab(2);
                    break;
                case "Tab:Firearm":
                    SetPauseComputerTab(3);
                    break;
                case "Tab:Reports":
                    SetPauseComputerTab(4);
                    break;
                case "Tab:Traffic":
                    SetPauseComputerTab(5);
                    break;
                // The search runs before the tab switch, and the switch also resets the row index
                // to 0, so the result tab opens at its top row.
                case "SearchVehicle":
                    PauseSearchPlate();
                    SetPauseComputerTab(2);
                    break;
                case "SearchPerson":
                    PauseSearchPerson();
                    SetPauseComputerTab(1);
                    break;
                case "SearchFirearm":
                    PauseSearchFirearm();
                    SetPauseComputerTab(3);
                    break;
                case "OpenStopVehicle":
                    PauseOpenTrafficStopPlate();
                    SetPauseComputerTab(2);
                    break;
                case "OpenStopSubject":
                    PauseOpenTrafficStopSubject();
                    SetPauseComputerTab(1);
                    break;
                case "OpenVehicleOwner":
                    PauseOpenVehicleOwner();
                    SetPauseComputerTab(1);
                    break;
                case "OpenFirearmOwner":
                    PauseOpenFirearmOwner();
                    SetPauseComputerTab(1);
                    break;
                // Vehicle and person clearing use helpers, while the firearm case below clears its
                // state inline: both manual lookup fields and the firearm in the shared record
                // context.
                case "ClearVehicle":
                    ClearVehicleLookup();
                    break;
                case "ClearPerson":
                    ClearPersonLookup();
                    break;
                case "ClearFirearm":
                    _manualFirearmLookup = null;
                    _manualFirearmLookupRecord = null;
                    _recordContext.SetFirearm(null);
                    break;
                case "OfficerNote":
                    PauseAddOfficerNote();
                    break;
                case "CitationAdd":
                    PauseAddCitationOffenseBySearch();
                    break;
                case "CitationNotes":
                    PauseEditCitationNotes();
                    break;
                case "CitationRoadWatch":
                    AttachLatestRoadWatchEvidenceToCitation();
                    break;
                case "CitationClear":
                    // Only the list of selected offenses is emptied here. The status line then
                    // confirms it.
                    _citationSelectedOffenses.Clear();
                    _lastCadStatus = "Selected citation offenses cleared.";
                    break;
                case "CitationSubmit":
                    SubmitCitation();
                    break;
                case "ArrestAdd":
                    PauseAddArrestChargeBySearch();
                    break;
                case "ArrestNotes":
                    PauseEditArrestNarrative();
                    break;
                case "ArrestClear":
                    _arrestSelectedCharges.Clear();
                    _lastCadStatus = "Selected arrest charges cleared.";
                    break;
                case "ArrestSubmit":
                    SubmitArrestReport();
                    break;
                case "CourtToggle":
                    CyclePauseCourtTab();
                    break;
                case "HistoryCycle":
                    CyclePauseShiftHistoryTab();
                    break;
                // Prefixes are tested in order and the first match wins. The argument is the text
                // after the prefix, so "PriorCitation:3" passes "3". Because StartsWith ignores
                // case and the cut length comes from the prefix constant, "priorcitation:3" also
                // passes "3".
                default:
                    if (row.Action.StartsWith("PriorCitation:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseOpenCitationDetailByIndex(row.Action.Substring("PriorCitation:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("PriorArrest:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseOpenArrestDetailByIndex(row.Action.Substring("PriorArrest:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("PriorHistory:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseOpenLocalHistoryDetailByIndex(row.Action.Substring("PriorHistory:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("AddCitationResult:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseAddCitationResultByIndex(row.Action.Substring("AddCitationResult:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("AddArrestResult:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseAddArrestResultByIndex(row.Action.Substring("AddArrestResult:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("Evidence:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseAddEvidence(row.Action.Substring("Evidence:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("Case:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseAddCaseAttachment(row.Action.Substring("Case:".Length));
                        break;
                    }

                    if (row.Action.StartsWith("RecentPlate:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The argument is prefixed with a display label before it is passed on, so
                        // "RecentPlate:X" becomes "Recent Plate: X". RecentPerson and AlertPlate
                        // do the same with their own labels.
                        PauseOpenRecentPlate("Recent Plate: " + row.Action.Substring("RecentPlate:".Length));
                        SetPauseComputerTab(2);
                        break;
                    }

                    if (row.Action.StartsWith("RecentPerson:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseOpenRecentPerson("Recent Person: " + row.Action.Substring("RecentPerson:".Length));
                        SetPauseComputerTab(1);
                        break;
                    }

                    if (row.Action.StartsWith("AlertPlate:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseOpenAlertPlate("Alert: " + row.Action.Substring("AlertPlate:".Length));
                        SetPauseComputerTab(2);
                        break;
                    }

                    // Clearing an alert leaves the current tab as it is, unlike opening an alert
                    // plate, which switches to the vehicle tab.
                    if (row.Action.StartsWith("ClearAlert:", StringComparison.OrdinalIgnoreCase))
                    {
                        PauseClearAlertPlate(row.Action.Substring("ClearAlert:".Length));
                        break;
                    }

                    // An action that matches no name and no prefix is silently ignored.
                    break;
            }
        }

        /// <summary>
        /// Selects a tab by index, wrapping indexes that are out of range. With six tabs, -1
        /// becomes 5 and 6 becomes 0, so callers can step past either end. It resets the row
        /// selection and sets _activePage from the tab's label.
        /// </summary>
        private void SetPauseComputerTab(int index)
        {
            // With an empty tab array, the wrap loops below would add or subtract zero forever,
            // and indexing would fail. This guard resets both indexes and returns instead.
            if (PauseComputerTabs.Length == 0)
            {
                _pauseComputerTabIndex = 0;
                _pauseComputerRowIndex = 0;
                return;
            }

            while (index < 0) index += PauseComputerTabs.Length;
            while (index >= PauseComputerTabs.Length) index -= PauseComputerTabs.Length;

            // The row index goes back to 0 so that the new tab never keeps a row position from the
            // old tab.
            _pauseComputerTabIndex = index;
            _pauseComputerRowIndex = 0;

            string selectedTab = PauseComputerTabs[index];
            // The labels are compared exactly. Any tab label not listed here, and any change in
            // case, sets the page to "System".
            if (selectedTab == "DASHBOARD") _activePage = "Dashboard";
            else if (selectedTab == "PED RECORDS") _activePage = "Ped Lookup";
            else if (selectedTab == "VEHICLE RECORDS") _activePage = "Vehicle Lookup";
            else if (selectedTab == "FIREARM RECORDS") _activePage = "Firearm Search";
            else if (selectedTab == "REPORTS") _activePage = "Citation Writer";
            else if (selectedTab == "TRAFFIC STOP") _activePage = "Traffic Stop Session";
            else _activePage = "System";
        }

        /// <summary>
        /// Keeps the row index valid after the row list changes between frames. If the clamped row
        /// is a Header, it steps once with MovePauseComputerRow. This Header check ignores case,
        /// while ExecutePauseComputerRow matches "Header" exactly.
        /// </summary>
        private void ClampPauseComputerSelection(List<PauseComputerRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                _pauseComputerRowIndex = 0;
                return;
            }

            // A stale index of 9 with 4 rows becomes 3. A negative index becomes 0.
            _pauseComputerRowIndex = Clamp(_pauseComputerRowIndex, 0, rows.Count - 1);
            if (string.Equals(rows[_pauseComputerRowIndex].Action, "Header", StringComparison.OrdinalIgnoreCase))
            {
                MovePauseComputerRow(rows, 1);
            }
        }

        /// <summary>
        /// Row factories for the shell. The "Header" and "Info" action values are what make
        /// ExecutePauseComputerRow skip a row, and header rows also carry an empty value and hint.
        /// </summary>
        private static PauseComputerRow PauseHeader(string label)
        {
            return new PauseComputerRow { Label = label, Value = string.Empty, Hint = string.Empty, Action = "Header" };
        }

        private static PauseComputerRow PauseInfo(string label, string value, string hint)
        {
            return new PauseComputerRow { Label = label, Value = value, Hint = hint, Action = "Info" };
        }

        /// <summary>
        /// Note the parameter order: value comes before action, and hint comes last.
        /// </summary>
        private static PauseComputerRow PauseAction(string label, string value, string action, string hint)
        {
            return new PauseComputerRow { Label = label, Value = value, Hint = hint, Action = action };
        }

        /// <summary>
        /// Converts virtual-pixel coordinates into screen fractions for TerminalRenderer. Each
        /// value is cast to float before the division so integer division cannot truncate it to 0.
        /// For example, with a virtual width of 1920, a centerX of 960 becomes 0.5.
        /// </summary>
        private static void DrawPauseRectPx(int centerX, int centerY, int width, int height, int r, int g, int b, int a)
        {
            PatrolSuite.UI.TerminalRenderer.DrawRect(
                (float)centerX / VirtualScreenWidth,
                (float)centerY / VirtualScreenHeight,
                (float)width / VirtualScreenWidth,
                (float)height / VirtualScreenHeight,
                r,
                g,
                b,
                a);
        }

        /// <summary>
        /// Null text is drawn as an empty string. x and y are scaled the same way as in
        /// DrawPauseRectPx, and scale and center are passed through unchanged.
        /// </summary>
        private static void DrawPauseTextPx(string text, int x, int y, float scale, int r, int g, int b, int a, bool center)
        {
            PatrolSuite.UI.TerminalRenderer.DrawText(
                text ?? string.Empty,
                (float)x / VirtualScreenWidth,
                (float)y / VirtualScreenHeight,
                scale,
                r,
                g,
                b,
                a,
                center);
        }

        /// <summary>
        /// Builds the menu pool once. Each of the fourteen menus is created, added to the pool and
        /// wired to its own select handler. _pauseMenusReady is set only after all of this, so if a
        /// step throws, the next call starts again from a new pool.
        /// </summary>
        private void EnsurePauseComputerMenus()
        {
            if (_pauseMenusReady)
            {
                return;
            }

            _pauseMenuPool = new RAGENativeUI.MenuPool();
            _pauseMainMenu = CreatePauseMenu("CompuPro", "Computer Dashboard");
            _pauseVehicleMenu = CreatePauseMenu("CompuPro", "Vehicle Records");
            _pausePersonMenu = CreatePauseMenu("CompuPro", "Person Records");
            _pauseFirearmMenu = CreatePauseMenu("CompuPro", "Firearm Records");
            _pauseTrafficStopMenu = CreatePauseMenu("CompuPro", "Traffic Stop Session");
            _pauseEvidenceMenu = CreatePauseMenu("CompuPro", "Seized Evidence");
            _pauseReportsMenu = CreatePauseMenu("CompuPro", "Reports Center");
            _pauseCitationMenu = CreatePauseMenu("CompuPro", "Citation Writer");
            _pauseArrestMenu = CreatePauseMenu("CompuPro", "Arrest Report");
            _pauseCourtMenu = CreatePauseMenu("CompuPro", "Court System");
            _pauseCaseFilesMenu = CreatePauseMenu("CompuPro", "Case Files");
            _pauseShiftHistoryMenu = CreatePauseMenu("CompuPro", "Shift History");
            _pauseSystemMenu = CreatePauseMenu("CompuPro", "System");
            _pauseAlertsMenu = CreatePauseMenu("CompuPro", "ALPR / RoadWatch Alerts");

            _pauseMenuPool.Add(_pauseMainMenu);
            _pauseMenuPool.Add(_pauseVehicleMenu);
            _pauseMenuPool.Add(_pausePersonMenu);
            _pauseMenuPool.Add(_pauseFirearmMenu);
            _pauseMenuPool.Add(_pauseTrafficStopMenu);
            _pauseMenuPool.Add(_pauseEvidenceMenu);
            _pauseMenuPool.Add(_pauseReportsMenu);
            _pauseMenuPool.Add(_pauseCitationMenu);
            _pauseMenuPool.Add(_pauseArrestMenu);
            _pauseMenuPool.Add(_pauseCourtMenu);
            _pauseMenuPool.Add(_pauseCaseFilesMenu);
            _pauseMenuPool.Add(_pauseShiftHistoryMenu);
            _pauseMenuPool.Add(_pauseSystemMenu);
            _pauseMenuPool.Add(_pauseAlertsMenu);

            _pauseMainMenu.OnItemSelect += OnPauseMainMenuItemSelect;
            _pauseVehicleMenu.OnItemSelect += OnPauseVehicleMenuItemSelect;
            _pausePersonMenu.OnItemSelect += OnPausePersonMenuItemSelect;
            _pauseFirearmMenu.OnItemSelect += OnPauseFirearmMenuItemSelect;
            _pauseTrafficStopMenu.OnItemSelect += OnPauseTrafficStopMenuItemSelect;
            _pauseEvidenceMenu.OnItemSelect += OnPauseEvidenceMenuItemSelect;
            _pauseReportsMenu.OnItemSelect += OnPauseReportsMenuItemSelect;
            _pauseCitationMenu.OnItemSelect += OnPauseCitationMenuItemSelect;
            _pauseArrestMenu.OnItemSelect += OnPauseArrestMenuItemSelect;
            _pauseCourtMenu.OnItemSelect += OnPauseCourtMenuItemSelect;
            _pauseCaseFilesMenu.OnItemSelect += OnPauseCaseFilesMenuItemSelect;
            _pauseShiftHistoryMenu.OnItemSelect += OnPauseShiftHistoryMenuItemSelect;
            _pauseSystemMenu.OnItemSelect += OnPauseSystemMenuItemSelect;
            _pauseAlertsMenu.OnItemSelect += OnPauseAlertsMenuItemSelect;

            _pauseMenusReady = true;
        }

        /// <summary>
        /// Shared menu settings: mouse selection is on, edge scrolling is off, the cursor is not
        /// reset when a menu opens and the camera stays still while a menu is shown.
        /// </summary>
        private static RAGENativeUI.UIMenu CreatePauseMenu(string title, string subtitle)
        {
            RAGENativeUI.UIMenu menu = new RAGENativeUI.UIMenu(title, subtitle);
            menu.MouseControlsEnabled = true;
            menu.MouseEdgeEnabled = false;
            menu.ResetCursorOnOpen = false;
            menu.AllowCameraMovement = false;
            return menu;
        }

        /// <summary>
        /// Starts a shell session on the dashboard with row 0. It hides the raw canvas, closes any
        /// open menus, seeds the Q and E key flags, captures CAD input and applies the pause.
        /// </summary>
        private void OpenPauseComputerMenu()
        {
            _activePage = "Dashboard";
            _pauseComputerTabIndex = 0;
            _pauseComputerRowIndex = 0;
            _rawCanvasRenderer.HideNow();
            // This must run before the Q and E flags are seeded, because it resets those flags to
            // false and would wipe the seeded values.
            ClosePauseComputerMenus();
            // The open key (Q by default) is also a tab key of the shell; a tab key held now counts
            // as already down, so opening does not also switch away from the dashboard.
            _pauseQWasDown = Game.IsKeyDownRightNow(Keys.Q);
            _pauseEWasDown = Game.IsKeyDownRightNow(Keys.E);
            SetCadInputCaptured(true);
            ApplyCadPauseIfNeeded();
        }

        /// <summary>
        /// Runs once per frame while the shell is open. The canvas hide, the pause and the cursor
        /// are applied again every frame.
        /// </summary>
        private void ProcessPauseComputerMenu()
        {
            _rawCanvasRenderer.HideNow();
            ApplyCadPauseIfNeeded();
            ApplyNativeCursorFrame();

            // While keyboard text entry is active, rows are neither fetched nor navigated. Only
            // text input is handled, and the shell is still drawn behind it.
            if (_keyboardInputActive)
            {
                HandleKeyboardInputFrame();
                DrawPauseComputerShell();
                return;
            }

            // Rows are rebuilt every frame and clamped before input is handled, so input always
            // works with a row index that exists in the current list.
            List<PauseComputerRow> rows = GetPauseComputerRows();
            ClampPauseComputerSelection(rows);
            HandlePauseComputerShellInput(rows);

            // A close can come from this frame's input. In that case the menus are closed and
            // nothing is drawn.
            if (!_visible || _closeRequestedThisFrame)
            {
                ClosePauseComputerMenus();
                // The request flag is cleared once the close is handled, so it does not carry into
                // a later session.
                _closeRequestedThisFrame = false;
                return;
            }

            DrawPauseComputerShell();
        }

        /// <summary>
        /// Handles the close keys with edge detection: a key counts only on the frame it goes from
        /// up to down. Back and Escape share one flag. Delete always closes the computer. Back
        /// closes it only from the main menu; from any other menu it returns to a rebuilt main
        /// menu.
        /// </summary>
        private void HandlePauseComputerCloseKeys()
        {
            bool backDown = false;
            bool deleteDown = false;
            try
            {
                backDown = Rage.Game.IsKeyDownRightNow(Keys.Back) || Rage.Game.IsKeyDownRightNow(Keys.Escape);
                deleteDown = Rage.Game.IsKeyDownRightNow(Keys.Delete);
            }
            catch { }

            bool backPressed = backDown && !_pauseBackWasDown;
            bool deletePressed = deleteDown && !_pauseDeleteWasDown;
            // The flags are stored before the early return below, so a key that is held down fires
            // only once.
            _pauseBackWasDown = backDown;
            _pauseDeleteWasDown = deleteDown;

            if (!backPressed && !deletePressed)
            {
                return;
            }

            if (deletePressed || object.ReferenceEquals(_pauseActiveMenu, _pauseMainMenu))
            {
                Close();
                return;
            }

            // The main menu is rebuilt before it is shown so its status lines reflect current
            // data.
            RefreshPauseMainMenu();
            ShowPauseMenu(_pauseMainMenu);
        }

        /// <summary>
        /// Returns true if any of the fourteen menus is visible. A menu that is still null counts
        /// as hidden, so this returns false before EnsurePauseComputerMenus has run.
        /// </summary>
        private bool AnyPauseComputerMenuVisible()
        {
            return (_pauseMainMenu != null && _pauseMainMenu.Visible)
                || (_pauseVehicleMenu != null && _pauseVehicleMenu.Visible)
                || (_pausePersonMenu != null && _pausePersonMenu.Visible)
                || (_pauseFirearmMenu != null && _pauseFirearmMenu.Visible)
                || (_pauseTrafficStopMenu != null && _pauseTrafficStopMenu.Visible)
                || (_pauseEvidenceMenu != null && _pauseEvidenceMenu.Visible)
                || (_pauseReportsMenu != null && _pauseReportsMenu.Visible)
                || (_pauseCitationMenu != null && _pauseCitationMenu.Visible)
                || (_pauseArrestMenu != null && _pauseArrestMenu.Visible)
                || (_pauseCourtMenu != null && _pauseCourtMenu.Visible)
                || (_pauseCaseFilesMenu != null && _pauseCaseFilesMenu.Visible)
                || (_pauseShiftHistoryMenu != null && _pauseShiftHistoryMenu.Visible)
                || (_pauseSystemMenu != null && _pauseSystemMenu.Visible)
                || (_pauseAlertsMenu != null && _pauseAlertsMenu.Visible);
        }

        /// <summary>
        /// Hides every built menu, clears the active-menu reference and resets all six key edge
        /// flags to false. Any exception is swallowed, so a failure partway through leaves the
        /// remaining menus as they were.
        /// </summary>
        private void ClosePauseComputerMenus()
        {
            try
            {
                if (_pauseMainMenu != null) _pauseMainMenu.Visible = false;
                if (_pauseVehicleMenu != null) _pauseVehicleMenu.Visible = false;
                if (_pausePersonMenu != null) _pausePersonMenu.Visible = false;
                if (_pauseFirearmMenu != null) _pauseFirearmMenu.Visible = false;
                if (_pauseTrafficStopMenu != null) _pauseTrafficStopMenu.Visible = false;
                if (_pauseEvidenceMenu != null) _pauseEvidenceMenu.Visible = false;
                if (_pauseReportsMenu != null) _pauseReportsMenu.Visible = false;
                if (_pauseCitationMenu != null) _pauseCitationMenu.Visible = false;
                if (_pauseArrestMenu != null) _pauseArrestMenu.Visible = false;
                if (_pauseCourtMenu != null) _pauseCourtMenu.Visible = false;
                if (_pauseCaseFilesMenu != null) _pauseCaseFilesMenu.Visible = false;
                if (_pauseShiftHistoryMenu != null) _pauseShiftHistoryMenu.Visible = false;
                if (_pauseSystemMenu != null) _pauseSystemMenu.Visible = false;
                if (_pauseAlertsMenu != null) _pauseAlertsMenu.Visible = false;
                _pauseActiveMenu = null;
                _pauseBackWasDown = false;
                _pauseDeleteWasDown = false;
                _pauseQWasDown = false;
                _pauseEWasDown = false;
                _pauseLeftWasDown = false;
                _pauseRightWasDown = false;
            }
            catch { }
        }

        /// <summary>
        /// Keeps only one menu visible at a time: it closes all menus, then shows this one and
        /// records it as active. Errors from RefreshIndex are ignored so that the menu still opens.
        /// A null menu is ignored.
        /// </summary>
        private void ShowPauseMenu(RAGENativeUI.UIMenu menu)
        {
            if (menu == null)
            {
                return;
            }

            ClosePauseComputerMenus();
            try { menu.RefreshIndex(); } catch { }
            menu.Visible = true;
            _pauseActiveMenu = menu;
        }

        /// <summary>
        /// Rebuilds the main menu from scratch on each call. Clear runs first, so repeated
        /// refreshes never duplicate items. Status rows come first, then the module entries, each a
        /// plain item with a description.
        /// </summary>
        private void RefreshPauseMainMenu()
        {
            if (_pauseMainMenu == null)
            {
                return;
            }

            _pauseMainMenu.Clear();
            AddPauseHeader(_pauseMainMenu, "SESSION STATUS");
            AddPauseInfo(_pauseMainMenu, "Computer", "Online / Pause mode", GetPauseStatusDescription());
            // GetTrafficStopPauseSummary is called here and again for the Traffic Stop Session
            // item, so the session context refreshes twice per rebuild.
            AddPauseInfo(_pauseMainMenu, "Traffic Stop", GetTrafficStopPauseSummary(), "Active stop context only. Subject remains ID pending until identified.");
            AddPauseInfo(_pauseMainMenu, "Current Vehicle", GetPauseVehicleSummaryLine(), "Currently selected vehicle / plate context.");
            AddPauseInfo(_pauseMainMenu, "Current Person", GetPausePersonSummaryLine(), "Currently selected person context.");
            AddPauseInfo(_pauseMainMenu, "Alerts", GetPauseAlertCountText(), "ALPR and RoadWatch alert cards available this shift.");

            AddPauseHeader(_pauseMainMenu, "COMPUTER MODULES");
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Dashboard Refresh", "Refresh current pause-computer status from CompuPro runtime data."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Vehicle Records", "Plate lookup, live stop plate, ALPR alerts, recent plates, registration, insurance, owner, flags."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Person Records", "Name lookup, identified subjects, current person, warrants, license status, notes, evidence actions."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Firearm Records", "Serial lookup, firearm status, owner, permit, person/vehicle linkage."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Traffic Stop Session", GetTrafficStopPauseSummary()));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("ALPR / RoadWatch Alerts", GetPauseAlertCountText()));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Reports Center", "Citation writer, arrest reports, court, case files, seized evidence, shift history."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Seized Evidence", "Add and review seized narcotics, weapons, property, and other contraband."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("System", "Provider status, mode status, and close actions."));
            _pauseMainMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Close CompuPro", "Close the paused computer and return to patrol."));
        }

        /// <summary>
        /// The provider text falls back to "Native" when the context or its providers are null, or
        /// when the status call throws.
        /// </summary>
        private string GetPauseStatusDescription()
        {
            string provider = "Native";
            try
            {
                provider = _context != null && _context.Providers != null ? _context.Providers.GetRecordsProviderStatusText() : "Native";
            }
            catch { }
            return "Provider: " + provider + " | Mode: Pause | " + GetSelectedRecordSummaryForPause();
        }

        private string GetPauseAlertCountText()
        {
            int count = 0;
            // Any failure counts as zero alerts. Game.GameTime and 10 are passed as they stand to
            // GetRecentAlprHits.
            try { count = _context != null && _context.DataStore != null ? _context.DataStore.GetRecentAlprHits(Rage.Game.GameTime, 10).Count : 0; }
            catch { count = 0; }
            // The wording changes with the count: 1 gives "1 active alert card", while 0 or 3 give
            // "0 active alert cards" and "3 active alert cards".
            return count == 1 ? "1 active alert card" : count.ToString() + " active alert cards";
        }

        private string GetTrafficStopPauseSummary()
        {
            // The session context is refreshed first so that the active flag and plate read below
            // are current.
            RefreshTrafficStopSessionContext();
            if (!_trafficStopSessionActive)
            {
                return "No active traffic stop session";
            }

            // A blank plate shows as "Plate pending". The result joins plate and subject with " |
            // ".
            string plate = string.IsNullOrWhiteSpace(_trafficStopSessionPlate) ? "Plate pending" : _trafficStopSessionPlate;
            string subject = GetTrafficStopSubjectNameForPause();
            return plate + " | " + subject;
        }

        /// <summary>
        /// If the lookup throws or returns null, this shows "No vehicle selected". Otherwise each
        /// field goes through SafePauseValue with its own fallback text, such as "Clear" for Flags.
        /// </summary>
        private string GetPauseVehicleSummaryLine()
        {
            CompuProVehicleRecord vehicle = null;
            try { vehicle = GetVehicleLookupRecord(); }
            catch { vehicle = null; }
            if (vehicle == null) return "No vehicle selected";
            return SafePauseValue(vehicle.Plate, "No plate") + " / " + SafePauseValue(vehicle.Model, "Unknown vehicle") + " / " + SafePauseValue(vehicle.Flags, "Clear");
        }

        /// <summary>
        /// Same pattern as the vehicle line: a failed or null lookup gives "No person selected",
        /// and each field has its own fallback text.
        /// </summary>
        private string GetPausePersonSummaryLine()
        {
            CompuProPedRecord ped = null;
            try { ped = GetPedLookupRecord(); }
            catch { ped = null; }
            if (ped == null) return "No person selected";
            return SafePauseValue(ped.FullName, "Unknown person") + " / Lic: " + SafePauseValue(ped.LicenseStatus, "Unknown") + " / Warrant: " + SafePauseValue(ped.WarrantStatus, "Unknown");
        }

        /// <summary>
        /// Returns the subject's full name only when the suspect entity exists and the resolved
        /// record has a name that is not blank. Every other case, including an exception, gives "ID
        /// pending".
        /// </summary>
        private string GetTrafficStopSubjectNameForPause()
        {
            try
            {
                if (_trafficStopSessionSuspect != null && _trafficStopSessionSuspect.Exists())
                {
                    CompuProPedRecord subject = ResolveTrafficStopSessionSubjectRecord();
                    if (subject != null && !string.IsNullOrWhiteSpace(subject.FullName))
                    {
                        return subject.FullName;
                    }
                }
            }
            catch { }
            return "ID pending";
        }

        /// <summary>
        /// Rebuilds the vehicle menu in a fixed section order: lookup actions, current vehicle
        /// details, an optional owner link, recent records and plates, then alerts and a back
        /// entry.
        /// </summary>
        private void RefreshPauseVehicleMenu()
        {
            if (_pauseVehicleMenu == null)
            {
                return;
            }

            _pauseVehicleMenu.Clear();
            CompuProVehicleRecord vehicle = GetVehicleLookupRecord();

            AddPauseHeader(_pauseVehicleMenu, "LOOKUP ACTIONS");
            _pauseVehicleMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Search Plate", "Enter a plate and run the configured CompuPro records provider lookup."));
            _pauseVehicleMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Open Traffic Stop Vehicle", "Use the active traffic stop plate as the selected vehicle record."));
            _pauseVehicleMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Clear Vehicle Context", "Clear the current manual/ALPR vehicle lookup."));
            AddPauseHeader(_pauseVehicleMenu, "CURRENT VEHICLE");
            AddVehicleDetailItems(_pauseVehicleMenu, vehicle);
            // The owner entry is added only when an owner name exists. Its label is shortened with
            // a limit of 32.
            if (vehicle != null && !string.IsNullOrWhiteSpace(vehicle.OwnerName)) _pauseVehicleMenu.AddItem(new RAGENativeUI.Elements.UIMenuItem("Open Owner: " + Shorten(vehicle.OwnerName, 32), "Open the linked owner/person record."));
            AddPauseHeader(_pauseVehicleMenu, "RECENT VEHICLE RECORDS");
            // The recent cache and recent-search lists are each passed a limit of 6, and the alert
            // list below a limit of 5.
            AddRecentVehicleCacheItems(_pauseVehicleMenu, 6);
            AddRecentPlateMenuItems(_pauseVehicleMenu, "Recent Plate", _recentVehicleSearches, 6);
            AddPauseHeader(_pauseVehicleMenu, "ALPR / ROADWATCH");
            AddPauseAlertItems(_pauseVehicleMenu, 5);
            AddPauseBack(_pauseVehicleMenu);
        }

        /// <summary>
        /// Adds the selected vehicle's details as Info rows. With no vehicle, it adds one row
        /// naming the ways to select one; otherwise it adds seven rows, from Plate through Flags.
        /// </summary>
        private void AddVehicleDetailItems(RAGENativeUI.UIMenu menu, CompuProVehicleRecord vehicle)
        {
            if (vehicle == null)
            {
                AddPauseInfo(menu, "Vehicle", "No vehicle record selected", "Use Search Plate, a traffic stop vehicle, or an ALPR/RoadWatch alert.");
                return;
            }

            AddPauseInfo(menu, "Plate", SafePauseValue(vehicle.Plate, "Unknown"), "Provider: " + SafePauseValue(vehicle.ProviderName, "Unknown"));
            AddPauseInfo(menu, "Model", SafePauseValue(vehicle.Model, "Unknown"), "Vehicle model/display name.");
            AddPauseInfo(menu, "Owner", SafePauseValue(vehicle.OwnerName, "Unknown"), "Linked owner returned by the selected provider.");
            AddPauseInfo(menu, "Registration", SafePauseValue(vehicle.RegistrationStatus, "Unknown") + " / " + SafePauseValue(vehicle.RegistrationExpiration, "No expiration"), "Registration status and expiration.");
            AddPauseInfo(menu, "Insurance", SafePauseValue(vehicle.InsuranceStatus, "Unknown") + " / " + SafePauseValue(vehicle.InsuranceExpiration, "No expiration"), "Insurance status and expiration.");
            AddPauseInfo(menu, "VIN", SafePauseValue(vehicle.Vin, "Unknown"), "Vehicle identification number when provided.");
            // The vehicle notes become the hint of the Flags row instead of having a row of their
            // own.
            AddPauseInfo(menu, "Flags", SafePauseValue(vehicle.Flags, "Clear"), SafePauseValue(vehicle.Notes, "No additional vehicle notes."));
        }

        /// <summary>
        /// Builds a one-line, pipe-separated summary of model, owner, registration, insurance and
        /// flags, each with its own fallback text. A null vehicle gives a fixed message instead.
        /// </summary>
        private string BuildVehiclePauseSummary(CompuProVehicleRecord vehicle)
        {
            if (vehicle == null)
            {
                return "No vehicle record selected.";
            }

            return "Model: " + SafePauseValue(vehicle.Model, "Unknown")
                + " | Owner: " + SafePauseValue(vehicle.OwnerName, "Unknown")
                + " | Reg: " + SafePauseValue(vehicle.RegistrationStatus, "Unknown")
                + " | Ins: " + SafePauseValue(vehicle.InsuranceStatus, "Unknown")
                + " | Flags: " + SafePauseValue(vehicle.Flags, "Clear");
        }
    }
}
