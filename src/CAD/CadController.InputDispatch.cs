/*
 * Handles CompuPro's per-frame input, navigation and render-state building, plus helpers that fill
 * pause-menu rows. HandleInput reads keys and the mouse once per frame. It acts only on presses
 * that are new since the last frame, tracked by the *WasDown fields. The legal-detail and
 * report-selected windows take input first and block everything else while open. Otherwise Tab,
 * clicks, arrows, Enter and Back drive ALPR alert selection, home navigation and page actions, all
 * by changing shared fields such as _activePage and _selectedIndex. Draw then turns those fields,
 * the config and the data store into a new CompuProCanvasState for the raw canvas renderer.
 */
using RAGENativeUI;
using RAGENativeUI.Elements;
using System.Collections.Generic;
using PatrolSuite.CompuPro.RawCanvas;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Utilities;
using PatrolSuite.Providers.Records;
using PatrolSuite.CAD.Models;
using PatrolSuite.UI;
using Rage;
using System;
using System.Windows.Forms;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Adds one info row for each case file linked to the current pause-menu context. When
        /// nothing matches, it adds a single "None" row instead. Null entries are skipped. Any
        /// exception is swallowed, so rows added before a failure stay in the menu and the menu
        /// still opens.
        /// </summary>
        private void AddContextCaseFileItems(UIMenu menu, int max)
        {
            try
            {
                string plate;
                string firearm;
                string subject;
                string person;
                // All four values are filled before the data-store query. The call takes them in
                // the order person, plate, firearm, subject, which differs from the order the
                // locals are declared in.
                GetPauseContextValues(out person, out plate, out firearm, out subject);
                // Matches case files against the current pause-menu person, plate and firearm, up
                // to max entries.
                List<EvidenceCaseFileRecord> files = _context.DataStore.GetCaseFilesForContext(person, plate, firearm, max);
                // When the result is empty, the method adds a placeholder row and returns, so the
                // menu is never left blank.
                if (files.Count == 0)
                {
                    AddPauseInfo(menu, "Context Files", "None", "No case files are linked to the current context.");
                    return;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    EvidenceCaseFileRecord file = files[i];
                    if (file == null)
                    {
                        continue;
                    }
                    // The row text is the title, shortened with a limit of 40. The description
                    // joins person, plate and source type with " | ", and each blank part gets its
                    // own fallback. For example, a file with only a person name set reads "<name>
                    // | No plate | Attachment".
                    AddPauseInfo(menu, "Case", Shorten(SafePauseValue(file.Title, "Case File"), 40), SafePauseValue(file.PersonName, "No person") + " | " + SafePauseValue(file.Plate, "No plate") + " | " + SafePauseValue(file.SourceType, "Attachment"));
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds the same row format as the context variant, but lists up to max of the most
        /// recent case files with no context filter. An empty store gives a single "None" row, and
        /// exceptions are swallowed.
        /// </summary>
        private void AddRecentCaseFileItems(UIMenu menu, int max)
        {
            try
            {
                List<EvidenceCaseFileRecord> files = _context.DataStore.GetRecentCaseFiles(max);
                if (files.Count == 0)
                {
                    AddPauseInfo(menu, "Recent Files", "None", "No case files have been created yet.");
                    return;
                }
                for (int i = 0; i < files.Count; i++)
                {
                    EvidenceCaseFileRecord file = files[i];
                    if (file == null)
                    {
                        continue;
                    }
                    AddPauseInfo(menu, "Case", Shorten(SafePauseValue(file.Title, "Case File"), 40), SafePauseValue(file.PersonName, "No person") + " | " + SafePauseValue(file.Plate, "No plate") + " | " + SafePauseValue(file.SourceType, "Attachment"));
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Adds one row per shift-history entry from GetShiftHistoryForActiveTab. The row label is
        /// the category, or "History" when blank. The row text is the title shortened with a limit
        /// of 44, and the description is the detail. Null entries are skipped and any failure is
        /// swallowed.
        /// </summary>
        private void AddShiftHistoryItems(UIMenu menu, int max)
        {
            try
            {
                List<ShiftHistoryEntry> entries = GetShiftHistoryForActiveTab(max);
                if (entries.Count == 0)
                {
                    AddPauseInfo(menu, "History", "None", "No shift history matches the current filter.");
                    return;
                }
                for (int i = 0; i < entries.Count; i++)
                {
                    ShiftHistoryEntry entry = entries[i];
                    if (entry == null)
                    {
                        continue;
                    }
                    AddPauseInfo(menu, SafePauseValue(entry.Category, "History"), Shorten(SafePauseValue(entry.Title, "Entry"), 44), SafePauseValue(entry.Detail, "No details"));
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the trimmed text after the first colon, which reverses the "prefix: value"
        /// labels built by the recent-item helpers below. For example, "Plate: ABC 123" gives "ABC
        /// 123". Because only the first colon counts, a prefix must not contain one, though the
        /// value may.
        /// </summary>
        private static string ExtractPauseMenuValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            int colon = text.IndexOf(':');
            // No colon, or a colon as the last character, gives an empty string. "Name: " passes
            // this check, but its trailing space trims to an empty string as well.
            if (colon < 0 || colon + 1 >= text.Length)
            {
                return string.Empty;
            }
            return text.Substring(colon + 1).Trim();
        }

        /// <summary>
        /// Adds up to max items labelled "prefix: value" for recent vehicle lookups. Blank values
        /// are skipped but still use up one of the max slots. For example, ["A", "", "B"] with max
        /// 2 adds only "A". A max of zero or less adds nothing.
        /// </summary>
        private static void AddRecentPlateMenuItems(UIMenu menu, string prefix, List<string> values, int max)
        {
            if (menu == null || values == null || values.Count == 0)
            {
                return;
            }

            int count = Math.Min(values.Count, max);
            for (int i = 0; i < count; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    menu.AddItem(new UIMenuItem(prefix + ": " + values[i], "Open this recent vehicle lookup."));
                }
            }
        }

        /// <summary>
        /// Works like the plate variant, but the items describe opening a person record. Blank
        /// entries still count toward max, and a null menu or list is ignored.
        /// </summary>
        private static void AddRecentPersonMenuItems(UIMenu menu, string prefix, List<string> values, int max)
        {
            if (menu == null || values == null || values.Count == 0)
            {
                return;
            }

            int count = Math.Min(values.Count, max);
            for (int i = 0; i < count; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    menu.AddItem(new UIMenuItem(prefix + ": " + values[i], "Open this person record."));
                }
            }
        }

        /// <summary>
        /// Builds a one-line summary of whichever record is active, giving the person priority over
        /// the vehicle. For each kind, the record-context value is used first and the manual lookup
        /// result second. For example, a manual ped lookup with a name wins even when a context
        /// vehicle is set. Blank names or plates, or any exception, give "No active record".
        /// </summary>
        private string GetSelectedRecordSummaryForPause()
        {
            try
            {
                CompuProPedRecord ped = _recordContext.CurrentPerson ?? _manualPedLookupRecord;
                CompuProVehicleRecord vehicle = _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord;
                if (ped != null && !string.IsNullOrWhiteSpace(ped.FullName))
                {
                    return "Person: " + ped.FullName;
                }
                if (vehicle != null && !string.IsNullOrWhiteSpace(vehicle.Plate))
                {
                    return "Plate: " + vehicle.Plate;
                }
            }
            catch
            {
            }
            return "No active record";
        }

        /// <summary>
        /// Treats null, empty and whitespace-only values the same, replacing each with the
        /// fallback.
        /// </summary>
        private static string SafePauseValue(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Both the PatrolLinkCad.Enabled flag and the module switch must be on. Otherwise the
        /// player gets a notification and opening is refused. When both are on, the result of the
        /// emergency-vehicle check decides.
        /// </summary>
        private bool CanOpen()
        {
            if (!_context.Config.PatrolLinkCad.Enabled || !_context.Config.Modules.EnablePatrolLinkCad)
            {
                Game.DisplayNotification("~b~Patrol Suite~s~: CompuPro is inactive.");
                return false;
            }

            return EmergencyVehicleGuard.EnsurePlayerInEmergencyVehicle("CompuPro");
        }

        /// <summary>
        /// The order of this list defines what each _selectedIndex value points to and how the
        /// sidebar renders. "Close CompuPro" is matched by text in SelectCurrent. The other labels
        /// are display names that ToInternalPageName maps to page names. Entries such as "Calendar"
        /// pass through unchanged because their page name is the same.
        /// </summary>
        private void RebuildHomeItems()
        {
            _homeItems.Clear();
            _homeItems.Add("Vehicle Search");
            _homeItems.Add("Person Search");
            _homeItems.Add("Firearm Search");
            _homeItems.Add("Court System");
            _homeItems.Add("Case Files");
            _homeItems.Add("Traffic Stop Session");
            _homeItems.Add("Shift History");
            _homeItems.Add("Active Callout");
            _homeItems.Add("Calendar");
            _homeItems.Add("Close CompuPro");
        }

        /// <summary>
        /// Runs once per frame. An action fires only on the frame a key or mouse button goes from
        /// up to down, by comparing against the *WasDown fields. The modal paths and the final
        /// block copy all seven current states back so a held key does not repeat. The Close path
        /// returns before that copy.
        /// </summary>
        private void HandleInput()
        {
            // Mouse-frame processing runs before any early return, so it also happens while typing
            // or while a modal window is open.
            ApplyCadMouseFrame();

            // While a text field is being edited, the keyboard handler owns the frame. The
            // snapshot and navigation below are skipped entirely.
            if (_keyboardInputActive)
            {
                HandleKeyboardInputFrame();
                return;
            }

            // Key states are read once into locals so every branch in this frame sees the same
            // values.
            bool upDown = Game.IsKeyDownRightNow(Keys.Up);
            bool downDown = Game.IsKeyDownRightNow(Keys.Down);
            bool enterDown = Game.IsKeyDownRightNow(Keys.Enter);
            bool backDown = Game.IsKeyDownRightNow(Keys.Back);
            bool tabDown = Game.IsKeyDownRightNow(Keys.Tab);
            bool deleteDown = Game.IsKeyDownRightNow(Keys.Delete);
            bool mouseDown = IsLeftMouseDown();

            // The legal detail window is modal. A new click goes to the window, either Back or
            // Enter closes it, and nothing else is processed.
            if (_legalDetailWindowOpen)
            {
                if (mouseDown && !_leftMouseWasDown)
                {
                    TryHandleLegalDetailWindowClick();
                }

                if ((backDown && !_backWasDown) || (enterDown && !_enterWasDown))
                {
                    CloseLegalDetailWindow();
                }

                // States are stored on this early path too, so the Back or Enter that closed the
                // window is not seen as a new press on the next frame.
                _upWasDown = upDown;
                _downWasDown = downDown;
                _enterWasDown = enterDown;
                _backWasDown = backDown;
                _tabWasDown = tabDown;
                _deleteWasDown = deleteDown;
                _leftMouseWasDown = mouseDown;
                return;
            }

            // The report-selected window is also modal. Clicks, the mouse wheel and Up/Down
            // scrolling by one step work here, and Back closes it. Enter and Tab are ignored but
            // still recorded.
            if (_reportSelectedWindowOpen)
            {
                if (mouseDown && !_leftMouseWasDown)
                {
                    TryHandleReportSelectedWindowClick();
                }

                TryHandleReportSelectedWindowWheel();

                if (upDown && !_upWasDown)
                {
                    ScrollReportSelectedWindow(-1);
                }

                if (downDown && !_downWasDown)
                {
                    ScrollReportSelectedWindow(1);
                }

                if (backDown && !_backWasDown)
                {
                    CloseReportSelectedWindow();
                }

                _upWasDown = upDown;
                _downWasDown = downDown;
                _enterWasDown = enterDown;
                _backWasDown = backDown;
                _tabWasDown = tabDown;
                _deleteWasDown = deleteDown;
                _leftMouseWasDown = mouseDown;
                return;
            }

            // The alert list is fetched once and shared by the Tab, click and Enter handling, so
            // _selectedAlprAlertIndex always refers to this same list.
            List<AlprHitRecord> alerts = GetCadAlprAlerts();

            // Tab cycles through the alerts and then back to none (-1).
            if (tabDown && !_tabWasDown)
            {
                CycleAlprAlertSelection(alerts);
            }

            // A new click is handled before keyboard navigation in the same frame. The click can
            // change _activePage before the Enter and Back checks below run.
            if (mouseDown && !_leftMouseWasDown)
            {
                TryHandleMouseClick(alerts);
            }

            // The wheel is checked every frame without edge detection, since scrolling has no held
            // state to compare.
            TryHandleLegalReportWheel();

            // MoveSelection ignores these keys on any page other than Home.
            if (upDown && !_upWasDown)
            {
                MoveSelection(-1);
            }

            if (downDown && !_downWasDown)
            {
                MoveSelection(1);
            }

            // Enter has a fixed priority: a selected alert opens first, then the highlighted Home
            // item, then the active page's own Enter action.
            if (enterDown && !_enterWasDown)
            {
                if (_selectedAlprAlertIndex >= 0 && _selectedAlprAlertIndex < alerts.Count)
                {
                    OpenVehicleLookupFromHit(alerts[_selectedAlprAlertIndex]);
                }
                else if (_activePage == "Home")
                {
                    SelectCurrent();
                }
                else
                {
                    HandleEnterOnActivePage();
                }
            }

            // Back on any other page returns to Home and resets the navigation index, alert
            // selection and open ALPR hit. Back on Home closes CompuPro and returns immediately.
            if (backDown && !_backWasDown)
            {
                if (_activePage != "Home")
                {
                    _activePage = "Home";
                    _selectedIndex = 0;
                    _selectedAlprAlertIndex = -1;
                    _activeVehicleLookupHit = null;
                }
                else
                {
                    Close();
                    return;
                }
            }

            _upWasDown = upDown;
            _downWasDown = downDown;
            _enterWasDown = enterDown;
            _backWasDown = backDown;
            _tabWasDown = tabDown;
            _deleteWasDown = deleteDown;
            _leftMouseWasDown = mouseDown;
        }

        /// <summary>
        /// On the three search pages, a non-blank query is resolved and the page switches to its
        /// result tab. A blank query opens the keyboard editor for that field instead. The manual
        /// result field is overwritten even when resolution returns null, so a failed search clears
        /// the previous manual result. Only non-null results are pushed into _recordContext. Any
        /// other page just gets a hint in the status text.
        /// </summary>
        private void HandleEnterOnActivePage()
        {
            if (_activePage == "Vehicle Lookup")
            {
                if (!string.IsNullOrWhiteSpace(_manualPlateLookup))
                {
                    _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                    if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
                    _activeVehicleTab = "Vehicle";
                    _lastCadStatus = "Vehicle search submitted.";
                }
                else
                {
                    // With an empty query, Enter starts editing the PlateSearch field, seeded with
                    // the current value and a limit of 12. The person and firearm branches do the
                    // same with 28 and 24.
                    BeginKeyboardInput("PlateSearch", _manualPlateLookup ?? string.Empty, 12);
                }
            }
            else if (_activePage == "Ped Lookup")
            {
                if (!string.IsNullOrWhiteSpace(_manualPersonLookup))
                {
                    _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
                    if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
                    // The recent-person list stores the resolved full name when there is one, and
                    // the raw query otherwise. For example, a query that resolves to a named
                    // record stores that name, while an unresolved query stores what was typed.
                    AddRecent(_recentPersonSearches, _manualPedLookupRecord != null && !string.IsNullOrWhiteSpace(_manualPedLookupRecord.FullName) ? _manualPedLookupRecord.FullName : _manualPersonLookup);
                    _activePersonTab = "Profile";
                    _lastCadStatus = "Person search submitted.";
                }
                else
                {
                    BeginKeyboardInput("PersonSearch", _manualPersonLookup ?? string.Empty, 28);
                }
            }
            else if (_activePage == "Firearm Search")
            {
                if (!string.IsNullOrWhiteSpace(_manualFirearmLookup))
                {
                    _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
                    if (_manualFirearmLookupRecord != null) _recordContext.SetFirearm(_manualFirearmLookupRecord);
                    _activeFirearmTab = "Weapon";
                    _lastCadStatus = "Firearm search submitted.";
                }
                else
                {
                    BeginKeyboardInput("FirearmSearch", _manualFirearmLookup ?? string.Empty, 24);
                }
            }
            else
            {
                _lastCadStatus = "Use the mouse, tabs, or page actions to continue.";
            }
        }

        /// <summary>
        /// Moves the Home highlight with wrap-around. With the 10 home items, index 0 and direction
        /// -1 gives 9, and index 9 and direction +1 gives 0. Clearing the alert selection first
        /// means Enter then opens the highlighted item, not an alert.
        /// </summary>
        private void MoveSelection(int direction)
        {
            if (_activePage != "Home" || _homeItems.Count == 0)
            {
                return;
            }

            _selectedAlprAlertIndex = -1;
            _selectedIndex += direction;

            if (_selectedIndex < 0)
            {
                _selectedIndex = _homeItems.Count - 1;
            }

            if (_selectedIndex >= _homeItems.Count)
            {
                _selectedIndex = 0;
            }
        }

        /// <summary>
        /// Steps the alert selection through -1, 0, 1 … Count-1 and back to -1. With two alerts,
        /// successive Tabs give 0, 1, -1, 0. A null or empty list resets the selection to -1.
        /// </summary>
        private void CycleAlprAlertSelection(List<AlprHitRecord> alerts)
        {
            if (alerts == null || alerts.Count == 0)
            {
                _selectedAlprAlertIndex = -1;
                return;
            }

            _selectedAlprAlertIndex++;
            if (_selectedAlprAlertIndex >= alerts.Count)
            {
                _selectedAlprAlertIndex = -1;
            }
        }

        /// <summary>
        /// Passes a click to a chain of handlers in a fixed priority: top buttons, sidebar, home,
        /// page tabs, the active page's handler, and finally the alert cards. The first handler
        /// that reports the click as handled ends the chain. If the mouse position cannot be read,
        /// the click is ignored.
        /// </summary>
        private void TryHandleMouseClick(List<AlprHitRecord> alerts)
        {
            int mx;
            int my;

            if (!TryGetWindowMousePosition(out mx, out my))
            {
                return;
            }

            if (TryHandleTopButtonClick(mx, my))
            {
                return;
            }

            if (TryHandleSidebarClick(mx, my))
            {
                return;
            }

            if (_activePage == "Home" && TryHandleHomeClick(mx, my))
            {
                return;
            }

            if (TryHandlePageTabsClick(mx, my))
            {
                return;
            }

            if (_activePage == "Vehicle Lookup" && TryHandleVehicleLookupClick(mx, my))
            {
                return;
            }

            if (_activePage == "Ped Lookup" && TryHandlePedLookupClick(mx, my))
            {
                return;
            }

            if (_activePage == "Firearm Search" && TryHandleFirearmLookupClick(mx, my))
            {
                return;
            }

            if (_activePage == "Citation Writer" && TryHandleCitationClick(mx, my))
            {
                return;
            }

            if (_activePage == "Arrest Report" && TryHandleArrestReportClick(mx, my))
            {
                return;
            }

            if (_activePage == "Court Cases" && TryHandleCourtClick(mx, my))
            {
                return;
            }

            if (_activePage == "Shift History" && TryHandleShiftHistoryClick(mx, my))
            {
                return;
            }

            if (_activePage == "Active Callout" && TryHandleActiveCalloutClick(mx, my))
            {
                return;
            }

            if (_activePage == "Traffic Stop Session" && TryHandleTrafficStopSessionClick(mx, my))
            {
                return;
            }

            if (_activePage == "Calendar" && TryHandleCalendarClick(mx, my))
            {
                return;
            }

            if (_activePage == "Officer Profile" && TryHandleOfficerProfileClick(mx, my))
            {
                return;
            }

            if (_activePage == "Settings" && TryHandleSettingsClick(mx, my))
            {
                return;
            }

            // Alert cards are tried only after every other region has declined the click.
            if (alerts == null || alerts.Count == 0)
            {
                return;
            }

            for (int i = 0; i < alerts.Count; i++)
            {
                int closeX;
                int closeY;
                int closeW;
                int closeH;

                // For each alert, the close-button bounds are tested before the card bounds. A
                // click inside both clears the alert instead of opening it.
                GetAlertCloseBoundsPixels(i, out closeX, out closeY, out closeW, out closeH);

                if (IsPointInside(mx, my, closeX, closeY, closeW, closeH))
                {
                    ClearAlprAlert(alerts[i]);
                    return;
                }

                int cardX;
                int cardY;
                int cardW;
                int cardH;

                GetAlertCardBoundsPixels(i, out cardX, out cardY, out cardW, out cardH);

                if (IsPointInside(mx, my, cardX, cardY, cardW, cardH))
                {
                    OpenVehicleLookupFromHit(alerts[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// On any page other than Home, this only returns to Home and resets the index and the open
        /// ALPR hit. On Home, it acts on the item at _selectedIndex, which MoveSelection keeps
        /// within range of _homeItems.
        /// </summary>
        private void SelectCurrent()
        {
            if (_activePage != "Home")
            {
                _activePage = "Home";
                _selectedIndex = 0;
                _activeVehicleLookupHit = null;
                return;
            }

            if (_homeItems.Count == 0)
            {
                return;
            }

            string selected = _homeItems[_selectedIndex];

            // "Close CompuPro" is matched by its label and closes the window instead of being
            // treated as a page.
            if (selected == "Close CompuPro")
            {
                Close();
                return;
            }

            OpenNavigationPage(selected);
        }

        /// <summary>
        /// Clears any open ALPR hit, maps the label to its page name, and picks a starting tab. The
        /// page opens on "Search" only when there is nothing to show yet.
        /// </summary>
        private void OpenNavigationPage(string selected)
        {
            _activeVehicleLookupHit = null;

            string targetPage = ToInternalPageName(selected);
            _activePage = targetPage;

            if (targetPage == "Vehicle Lookup")
            {
                // The vehicle and person pages also count a stored manual record. For example, a
                // blank person query with an existing manual record still opens on "Profile".
                _activeVehicleTab = string.IsNullOrWhiteSpace(_manualPlateLookup) && _manualVehicleLookupRecord == null ? "Search" : "Vehicle";
            }

            if (targetPage == "Ped Lookup")
            {
                _activePersonTab = string.IsNullOrWhiteSpace(_manualPersonLookup) && _manualPedLookupRecord == null ? "Search" : "Profile";
            }

            if (targetPage == "Firearm Search")
            {
                // The firearm page looks only at the query text, so a cleared query opens on
                // "Search" even if a manual firearm record remains.
                _activeFirearmTab = string.IsNullOrWhiteSpace(_manualFirearmLookup) ? "Search" : "Weapon";
            }
        }

        /// <summary>
        /// Maps sidebar labels to page names without regard to case. For example, "vehicle search"
        /// gives "Vehicle Lookup". Unknown labels, such as "Calendar", are returned unchanged, so
        /// they must already match a page name.
        /// </summary>
        private static string ToInternalPageName(string selected)
        {
            if (string.Equals(selected, "Vehicle Search", StringComparison.OrdinalIgnoreCase)) return "Vehicle Lookup";
            if (string.Equals(selected, "Person Search", StringComparison.OrdinalIgnoreCase)) return "Ped Lookup";
            if (string.Equals(selected, "Court System", StringComparison.OrdinalIgnoreCase)) return "Court Cases";
            if (string.Equals(selected, "Case Files", StringComparison.OrdinalIgnoreCase)) return "Case Files";
            if (string.Equals(selected, "Traffic Stop Session", StringComparison.OrdinalIgnoreCase)) return "Traffic Stop Session";
            if (string.Equals(selected, "Citation Report", StringComparison.OrdinalIgnoreCase)) return "Citation Writer";
            return selected;
        }

        /// <summary>
        /// Makes the ALPR hit the vehicle page's source and clears the manual plate query. After
        /// logging the open to shift history, it moves to the Vehicle tab and drops the alert
        /// selection. A null hit does nothing.
        /// </summary>
        private void OpenVehicleLookupFromHit(AlprHitRecord hit)
        {
            if (hit == null)
            {
                return;
            }

            _activeVehicleLookupHit = hit;
            _manualPlateLookup = null;

            // A failure while logging is swallowed, so navigation to the record still happens.
            try
            {
                _context.DataStore.AddShiftHistory("Vehicle", "Opened ALPR record", hit.Plate + " / " + hit.ReturnStatus, hit.OwnerName, hit.Plate, null, null);
            }
            catch
            {
            }

            _activePage = "Vehicle Lookup";
            _activeVehicleTab = "Vehicle";
            _selectedAlprAlertIndex = -1;
        }

        /// <summary>
        /// Removes the hit from the data store by plate. If the hit currently open has the same
        /// plate (compared without regard to case), it is dropped, and the vehicle page falls back
        /// to Home since it no longer has a record. It does nothing when the hit, context or data
        /// store is missing, and it swallows store errors.
        /// </summary>
        private void ClearAlprAlert(AlprHitRecord hit)
        {
            if (hit == null || _context == null || _context.DataStore == null)
            {
                return;
            }

            try
            {
                _context.DataStore.RemoveAlprHit(hit.Plate);
                if (_activeVehicleLookupHit != null && string.Equals(_activeVehicleLookupHit.Plate, hit.Plate, StringComparison.OrdinalIgnoreCase))
                {
                    _activeVehicleLookupHit = null;
                    if (_activePage == "Vehicle Lookup")
                    {
                        _activePage = "Home";
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a complete new state and hands it to the renderer on every call. In placement
        /// mode, the header and footer text change to the move and resize hints.
        /// </summary>
        private void Draw(bool placement)
        {
            _rawCanvasRenderer.Update(BuildRawCanvasState(placement));
        }

        /// <summary>
        /// Returns a fixed agency title when the config chain is incomplete. Otherwise it passes
        /// the configured title through CleanRuntimeString with a limit of 48.
        /// </summary>
        private string GetCadAgencyTitle()
        {
            if (_context == null || _context.Config == null || _context.Config.PatrolLinkCad == null)
            {
                return "San Andreas Government";
            }

            return CleanRuntimeString(_context.Config.PatrolLinkCad.CadAgencyTitle, 48);
        }

        /// <summary>
        /// Saves only when the context, config manager and config all exist, and swallows any save
        /// error so an input handler cannot fail.
        /// </summary>
        private void SaveCadConfigQuietly()
        {
            try
            {
                if (_context != null && _context.ConfigManager != null && _context.Config != null)
                {
                    _context.ConfigManager.Save(_context.Config);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// While this field is being typed into (name compared without regard to case), the canvas
        /// shows the live buffer with a cursor mark in place of the stored value. Otherwise a null
        /// stored value becomes an empty string.
        /// </summary>
        private string InlineEditingValue(string field, string currentValue)
        {
            if (_keyboardInputActive && string.Equals(_keyboardInputField, field, StringComparison.OrdinalIgnoreCase))
            {
                return InsertInputCursor(_keyboardInputValue, _keyboardInputCursorIndex);
            }

            return currentValue ?? string.Empty;
        }

        /// <summary>
        /// Clamps the cursor into the string and inserts "|". For example, "ABC" gives "A|BC" at 1,
        /// "ABC|" at 5, and "|ABC" at -2. A null value gives "|".
        /// </summary>
        private static string InsertInputCursor(string value, int cursorIndex)
        {
            value = value ?? string.Empty;
            if (cursorIndex < 0) cursorIndex = 0;
            if (cursorIndex > value.Length) cursorIndex = value.Length;
            return value.Insert(cursorIndex, "|");
        }

        private bool IsEditingField(string field)
        {
            return _keyboardInputActive && string.Equals(_keyboardInputField, field, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills a new state object on every call. Sections that read records or the data store are
        /// each wrapped in their own try block, so a failure leaves only that section at its
        /// defaults while the rest of the state is still filled.
        /// </summary>
        private CompuProCanvasState BuildRawCanvasState(bool placement)
        {
            CompuProCanvasState state = new CompuProCanvasState();

            state.Visible = true;
            state.PlacementMode = placement;
            state.ActivePage = _activePage;
            state.DisplayMode = GetCompuProDisplayMode();
            state.PauseDisplayMode = IsPauseDisplayMode();

            state.HeaderTitle = placement ? "MOVE COMPUPRO" : "COMPUPRO";
            state.HeaderSubtitle = InlineEditingValue("AgencyTitle", GetCadAgencyTitle());
            state.ClockText = GetGameClockText();
            state.FooterText = placement
                ? "Drag CompuPro   Mouse Wheel Resize   Arrow/Numpad Nudge   ENTER/BACK Save"
                : state.PauseDisplayMode
                    ? "PAUSE MODE   Mouse Select   UP/DOWN Navigate   ENTER Open   BACK Back / Close"
                    : "Mouse Select   UP/DOWN Navigate   ENTER Open   BACK Back / Close";
            // While typing, the footer is replaced by the editing keys for the field, overriding
            // the placement and pause footers.
            if (_keyboardInputActive)
            {
                state.FooterText = "Typing " + GetInputTitle(_keyboardInputField)
                    + "   ENTER Save   BACKSPACE Delete   LEFT/RIGHT Cursor   DELETE Forward Delete";
            }
            // When no providers are available, the status falls back to "Native".
            state.ProviderStatus = _context != null && _context.Providers != null
                ? _context.Providers.GetRecordsProviderStatusText()
                : "Native";
            state.BackgroundName =
                _backgroundRenderer.GetActiveBackgroundName();

            state.ColorPalette = _context.Config.PatrolLinkCad.CadColorPalette;
            state.CadDisplayX = _context.Config.PatrolLinkCad.CadDisplayX;
            state.CadDisplayY = _context.Config.PatrolLinkCad.CadDisplayY;
            state.CadDisplayScale = _context.Config.PatrolLinkCad.CadDisplayScale;

            int mouseX;
            int mouseY;
            // If the mouse position cannot be read, the cursor is placed at a fixed fallback
            // position.
            if (TryGetWindowMousePosition(out mouseX, out mouseY))
            {
                state.CursorX = mouseX;
                state.CursorY = mouseY;
            }
            else
            {
                state.CursorX = 960;
                state.CursorY = 540;
            }
            state.IsTextInputActive = _keyboardInputActive;
            state.TextInputField = _keyboardInputField;
            state.TextInputTitle = GetInputTitle(_keyboardInputField);
            state.TextInputValue = _keyboardInputValue;
            state.TextInputCursorIndex = _keyboardInputCursorIndex;
            state.TextInputHint = GetInputHint(_keyboardInputField);

            state.LegalDetailWindowOpen = _legalDetailWindowOpen;
            state.LegalDetailTitle = _legalDetailTitle;
            state.LegalDetailSubtitle = _legalDetailSubtitle;
            state.LegalDetailFine = _legalDetailFine;
            state.LegalDetailSentence = _legalDetailSentence;
            state.LegalDetailProbation = _legalDetailProbation;
            state.LegalDetailOutcome = _legalDetailOutcome;
            state.LegalDetailNarrative = _legalDetailNarrative;
            state.LegalDetailSource = _legalDetailSource;

            state.OfficerBadge = InlineEditingValue("Badge", _context.Config.PatrolLinkCad.OfficerBadgeNumber);
            state.OfficerRank = InlineEditingValue("Rank", _context.Config.PatrolLinkCad.OfficerRank);
            state.OfficerCallsign = InlineEditingValue("Callsign", _context.Config.PatrolLinkCad.OfficerCallsign);
            state.OfficerDepartment = InlineEditingValue("Department", _context.Config.PatrolLinkCad.OfficerDepartment);

            // The lists are copied with new List<string>, so the renderer's lists are separate
            // from the controller's and later changes do not reach a state already built.
            state.NavigationItems = new List<string>(_homeItems);
            state.SelectedNavigationIndex = _selectedIndex;
            state.SelectedAlertIndex = _selectedAlprAlertIndex;
            state.ManualPlate = InlineEditingValue("PlateSearch", GetVehicleSearchLabel());
            state.ManualPerson = InlineEditingValue("PersonSearch", string.IsNullOrWhiteSpace(_manualPersonLookup) ? "" : _manualPersonLookup);
            state.ManualFirearm = InlineEditingValue("FirearmSearch", string.IsNullOrWhiteSpace(_manualFirearmLookup) ? "" : _manualFirearmLookup);

            state.ActiveVehicleTab = _activeVehicleTab;
            state.ActivePersonTab = _activePersonTab;
            state.ActiveFirearmTab = _activeFirearmTab;
            state.ActiveCalendarTab = _activeCalendarTab;
            state.ActiveCourtTab = _activeCourtTab;
            state.ActiveShiftHistoryTab = _activeShiftHistoryTab;
            state.ActiveCalloutTab = _activeCalloutTab;

            state.RecentVehicleSearches = new List<string>(_recentVehicleSearches);
            // Recent person searches shown on the canvas come from BuildCurrentShiftPeople, not
            // from _recentPersonSearches. RecentIdentifiedPeople is always an empty list here.
            state.RecentPersonSearches = BuildCurrentShiftPeople();
            state.RecentIdentifiedPeople = new List<string>();
            state.SelectedRecordSummary = _recordContext.Summary;
            state.LinkedRecordSummary = BuildLinkedRecordSummary();

            state.LastStatus = _lastCadStatus;

            PopulateActiveCalloutState(state);

            state.SettingsProviderStatus = _context != null && _context.Providers != null
                ? _context.Providers.GetRecordsProviderStatusText()
                : "Native";
            state.SettingsProviderTruthStatus = _context != null && _context.Providers != null
                ? _context.Providers.GetRecordsProviderTruthStatusText()
                : "Native fallback / limited records only";
            state.SettingsProviderAvailability = _context != null && _context.Providers != null
                ? _context.Providers.GetRecordsProviderAvailabilityText()
                : "Native: unknown";
            state.SettingsCalloutBridgeStatus = GetCalloutSourceStatusForSettings();
            // The position summary is built from the values just copied. For example, X 100, Y 50
            // and scale 90 give "Mode <mode> / X 100 / Y 50 / Scale 90%".
            state.SettingsCadPosition = "Mode " + state.DisplayMode
                + " / X " + state.CadDisplayX.ToString()
                + " / Y " + state.CadDisplayY.ToString()
                + " / Scale " + state.CadDisplayScale.ToString() + "%";

            // Both background labels come from this one flag, so they always agree.
            bool activeCustomBackground =
                _context.Config.PatrolLinkCad.CadCustomBackground;

            state.SettingsCadBackgroundState =
                activeCustomBackground
                    ? "Active"
                    : "Inactive";

            state.SettingsCustomBackground =
                activeCustomBackground
                    ? "Enabled"
                    : "Disabled";

            state.SettingsBackgroundOpacity =
                _context.Config.PatrolLinkCad.CadBackgroundOpacity.ToString() + "%";

            try
            {
                List<AlprHitRecord> alertsForState = GetCadAlprAlerts();
                // The index i counts null entries too, so Selected lines up with the list indices
                // that Tab and Enter use in HandleInput.
                for (int i = 0; i < alertsForState.Count; i++)
                {
                    AlprHitRecord hit = alertsForState[i];
                    if (hit == null)
                    {
                        continue;
                    }

                    state.Alerts.Add(new CompuProCanvasAlert
                    {
                        Plate = hit.Plate,
                        ReturnStatus = hit.ReturnStatus,
                        VehicleName = GetVehicleDisplayName(hit),
                        Source = hit.Source,
                        Selected = i == _selectedAlprAlertIndex
                    });
                }
            }
            catch
            {
            }

            try
            {
                // The vehicle record is loaded on pages that display it, and also whenever the
                // record context holds a vehicle. A failed lookup leaves VehicleRecord unset.
                if ((_activePage == "Vehicle Lookup" || _activePage == "Citation Writer" || _activePage == "Arrest Report")
                    || (_recordContext.CurrentVehicle != null))
                {
                    state.VehicleRecord = GetVehicleLookupRecord();
                }
            }
            catch
            {
            }

            try
            {
                if ((_activePage == "Ped Lookup" || _activePage == "Citation Writer" || _activePage == "Arrest Report")
                    || (_recordContext.CurrentPerson != null))
                {
                    state.PedRecord = GetPedLookupRecord();
                }
            }
            catch
            {
            }

            try
            {
                if (_activePage == "Firearm Search" || _recordContext.CurrentFirearm != null)
                {
                    state.FirearmRecord = GetFirearmLookupRecord();
                }
            }
            catch
            {
            }
            PopulateVisualRecordState(state);
            PopulateLocalPersonHistoryState(state);

            // Only the most recently added offense is summarised. For example, if the last offense
            // has Fine 250, the fine shows as "$250". An empty list shows "No offense selected"
            // and "$0".
            state.CitationOffense = _citationSelectedOffenses.Count == 0
                ? "No offense selected"
                : _citationSelectedOffenses[_citationSelectedOffenses.Count - 1].Name;

            state.CitationFine = _citationSelectedOffenses.Count == 0
                ? "$0"
                : "$" + _citationSelectedOffenses[_citationSelectedOffenses.Count - 1].Fine;

            state.CitationNotes = _citationNotes;

            state.ArrestCharge = _arrestSelectedCharges.Count == 0
                ? "No charge selected"
                : _arrestSelectedCharges[_arrestSelectedCharges.Count - 1].Name;

            state.ArrestNotes = _arrestNotes;
            // The report-builder state is built only on the citation and arrest pages.
            if (_activePage == "Citation Writer" || _activePage == "Arrest Report")
            {
                BuildReportBuilderState(state);
            }
            // All data-store lists share one try block, so an exception partway through leaves the
            // later lists and the session state unset.
            try
            {
                if (_context != null && _context.DataStore != null)
                {
                    state.RecentCitations = _context.DataStore.GetRecentCitations(20);
                    state.RecentArrests = _context.DataStore.GetRecentArrestReports(20);
                    state.RecentCourtCases = _context.DataStore.GetRecentCourtCases(20);
                    state.RecentFirearms = _context.DataStore.GetRecentFirearmCache(8);
                    state.RecentShiftHistory = _context.DataStore.GetRecentShiftHistory(20);
                    state.RecentCaseFiles = _context.DataStore.GetRecentCaseFiles(8);
                    state.RecentSeizedEvidence = _context.DataStore.GetRecentSeizedEvidence(12);
                    state.OfficerNotes = _context.DataStore.GetRecentOfficerNotes(8);
                    state.RecentImpounds = _context.DataStore.GetRecentImpoundReports(20);
                    state.RecentPlateReaderReads = _context.DataStore.GetRecentRoadWatchPlateReads(20);
                    state.RecentRoadWatchEvidence = _context.DataStore.GetRecentRoadWatchEvidence(20);
                    PopulateOfficerNotesAndCaseAttachments(state);
                    PopulateTrafficStopSessionState(state);
                }
            }
            catch
            {
            }

            return state;
        }

        /// <summary>
        /// Fills the traffic-stop workspace fields. The "no active stop" defaults are written
        /// first, so a failed refresh keeps them. An exception after the session is marked
        /// available leaves whatever fields were already set.
        /// </summary>
        private void PopulateTrafficStopSessionState(CompuProCanvasState state)
        {
            if (state == null)
            {
                return;
            }

            state.TrafficStopSessionAvailable = false;
            state.TrafficStopSessionStatus = "No active traffic stop";
            state.TrafficStopSessionVehicle = "";
            state.TrafficStopSessionPlate = "";
            state.TrafficStopSessionSubject = "";
            state.TrafficStopSessionEvidence = "No linked RoadWatch evidence";
            state.TrafficStopSessionSeizedEvidence = new List<SeizedEvidenceRecord>();

            try
            {
                if (!RefreshTrafficStopSessionContext())
                {
                    return;
                }

                // The vehicle name and plate are shown only when the normalized plate passes
                // IsUsablePlateText. Otherwise the workspace reads "No vehicle linked".
                string plate = NormalizePlateText(_trafficStopSessionPlate);
                string vehicleName = FirstNonEmpty(new string[] { _trafficStopSessionVehicleName, "Traffic stop vehicle" });
                bool plateUsable = IsUsablePlateText(plate);
                CompuProPedRecord subjectRecord = ResolveTrafficStopSessionSubjectRecord();
                // The subject name is shown only when a record resolves and is not empty according
                // to IsEmptyPersonRecord.
                bool subjectUsable = subjectRecord != null && !IsEmptyPersonRecord(subjectRecord);

                state.TrafficStopSessionAvailable = true;
                state.TrafficStopSessionStatus = "Active traffic-stop workspace";
                state.TrafficStopSessionVehicle = plateUsable ? vehicleName : "No vehicle linked";
                state.TrafficStopSessionPlate = plateUsable ? plate : "";
                state.TrafficStopSessionSubject = subjectUsable ? FirstNonEmpty(new string[] { subjectRecord.FullName, "Identified person" }) : "";

                // The RoadWatch evidence line is looked up only for a usable plate, and it keeps
                // the default text when nothing is found.
                if (_context != null && _context.DataStore != null && plateUsable)
                {
                    RoadWatchEvidenceRecord evidence = _context.DataStore.FindBestRoadWatchEvidenceForCitation(plate);
                    if (evidence != null)
                    {
                        state.TrafficStopSessionEvidence = FirstNonEmpty(new string[] { evidence.Title, "RoadWatch evidence" }) + " / " + FirstNonEmpty(new string[] { evidence.Detail, "No detail" });
                    }
                }

                // Seized evidence is queried whenever a data store exists, with up to 6 records.
                // An unusable subject passes an empty name, and the normalized plate is passed
                // even when it is not usable.
                if (_context != null && _context.DataStore != null)
                {
                    string subjectName = subjectUsable ? FirstNonEmpty(new string[] { subjectRecord.FullName, string.Empty }) : string.Empty;
                    state.TrafficStopSessionSeizedEvidence = _context.DataStore.GetSeizedEvidenceForContext(subjectName, plate, 6);
                }
            }
            catch
            {
            }
        }
    }
}
