/*
 * Turns mouse clicks on the CAD's vehicle, person, firearm and tab-strip screens into state
 * changes: page and tab names, manual search text, resolved records, status text and the fields of
 * the legal detail window. Each handler builds a rectangle for each control from raw layout
 * numbers with SetBounds, tests it with IsPointInside, and returns true at the first hit so the
 * caller knows the click was used. The search field and the Search and Clear buttons are tested
 * before any tab-specific area. A looked-up record is pushed into _recordContext only when
 * resolution returns one, but the tab switch happens either way. Clickable row lists are rebuilt
 * from the data store on every click, using fixed start positions, row pitches and caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PatrolSuite.CAD;
using PatrolSuite.CAD.Models;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;
using CourtCaseRecord = PatrolSuite.Data.CourtCaseRecord;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Maps a click on the four-tab strip to a tab name for the current page. It returns false
        /// when no tab was hit or the page has no tab handling here, so the caller can try other
        /// handlers. Each names array has four entries, which matches the 0 to 3 range
        /// GetClickedTabIndex returns, so indexing stays in range.
        /// </summary>
        private bool TryHandlePageTabsClick(int mouseX, int mouseY)
        {
            int clickedIndex = GetClickedTabIndex(mouseX, mouseY);
            // -1 means the point fell outside every tab, including the gaps between tabs.
            if (clickedIndex < 0)
            {
                return false;
            }

            if (_activePage == "Vehicle Lookup")
            {
                string[] names = { "Search", "Vehicle", "Owner", "History" };
                _activeVehicleTab = names[clickedIndex];
                return true;
            }

            if (_activePage == "Ped Lookup")
            {
                string[] names = { "Search", "Profile", "Priors", "Actions" };
                _activePersonTab = names[clickedIndex];
                return true;
            }

            if (_activePage == "Firearm Search")
            {
                string[] names = { "Search", "Weapon", "Owner", "History" };
                _activeFirearmTab = names[clickedIndex];
                return true;
            }

            if (_activePage == "Court Cases")
            {
                string[] names = { "Pending", "Resolved", "Calendar", "Case Files" };
                _activeCourtTab = names[clickedIndex];
                // On Court Cases the Calendar tab leaves the page. It switches to the Calendar
                // page with its Court tab preselected, while _activeCourtTab still holds
                // "Calendar".
                if (_activeCourtTab == "Calendar")
                {
                    _activePage = "Calendar";
                    _activeCalendarTab = "Court";
                    _lastCadStatus = "Court calendar opened.";
                }
                else
                {
                    // Case Files gets its own message, and Pending and Resolved share the generic
                    // one, e.g. "Court view changed to Resolved."
                    _lastCadStatus = _activeCourtTab == "Case Files"
                        ? "Case file attachments opened."
                        : "Court view changed to " + _activeCourtTab + ".";
                }
                return true;
            }

            if (_activePage == "Shift History")
            {
                string[] names = { "All", "Searches", "Reports", "Court" };
                _activeShiftHistoryTab = names[clickedIndex];
                _lastCadStatus = "Shift history filter changed to " + _activeShiftHistoryTab + ".";
                return true;
            }

            if (_activePage == "Active Callout")
            {
                string[] names = { "Summary", "Details", "Location", "Stop" };
                _activeCalloutTab = names[clickedIndex];
                _lastCadStatus = "Active callout view changed to " + _activeCalloutTab + ".";
                return true;
            }

            if (_activePage == "Calendar")
            {
                string[] names = { "Month", "Court", "Reports", "Shift" };
                _activeCalendarTab = names[clickedIndex];
                _lastCadStatus = "Calendar view changed to " + _activeCalendarTab + ".";
                return true;
            }

            // Both report editors share one mapping: tab 0 stays on the editor, tab 1 jumps to Ped
            // Lookup priors, and tab 2 jumps to the report calendar. Tab 3 matches none of these
            // and falls through to the final return false.
            if (_activePage == "Citation Writer" || _activePage == "Arrest Report")
            {
                if (clickedIndex == 0)
                {
                    _lastCadStatus = "Report editor active.";
                    return true;
                }
                if (clickedIndex == 1)
                {
                    // No person is set here, so the Priors tab shows whoever the record context or
                    // manual lookup already holds.
                    _activePage = "Ped Lookup";
                    _activePersonTab = "Priors";
                    _lastCadStatus = "Opened related person priors.";
                    return true;
                }
                if (clickedIndex == 2)
                {
                    _activePage = "Calendar";
                    _activeCalendarTab = "Reports";
                    _lastCadStatus = "Opened report calendar.";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests the four tab rectangles from left to right and returns the index of the first hit,
        /// or -1. Raw lefts step by 118 and each tab is 108 wide. For example, tab 2 starts at 564
        /// + 236 = 800 and ends at 908, which leaves a 10-unit gap before tab 3 at 918.
        /// </summary>
        private int GetClickedTabIndex(int mouseX, int mouseY)
        {
            for (int i = 0; i < 4; i++)
            {
                int tabLeft;
                int tabTop;
                int tabWidth;
                int tabHeight;
                SetBounds(564 + (i * 118), 236, 108, 32, out tabLeft, out tabTop, out tabWidth, out tabHeight);

                if (IsPointInside(mouseX, mouseY, tabLeft, tabTop, tabWidth, tabHeight))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Handles clicks on the Vehicle Lookup page. The search field, Search (raw x 954) and
        /// Clear (raw x 1092) are tested first, so they take the click on every tab. After them
        /// only the active tab's areas are live, and each area is checked only when its tab name
        /// matches.
        /// </summary>
        private bool TryHandleVehicleLookupClick(int mouseX, int mouseY)
        {
            int searchFieldLeft;
            int searchFieldTop;
            int searchFieldWidth;
            int searchFieldHeight;
            int buttonLeft;
            int buttonTop;
            int buttonWidth;
            int buttonHeight;

            GetRawSearchFieldBoundsPixels(out searchFieldLeft, out searchFieldTop, out searchFieldWidth, out searchFieldHeight);
            if (IsPointInside(mouseX, mouseY, searchFieldLeft, searchFieldTop, searchFieldWidth, searchFieldHeight))
            {
                // Opens text entry keyed "PlateSearch" and seeds it with the current plate text,
                // or an empty string when that text is null. Plates pass 12 as the last argument,
                // where the person and firearm searches pass 28 and 24.
                BeginKeyboardInput("PlateSearch", _manualPlateLookup ?? string.Empty, 12);
                return true;
            }

            SetBounds(954, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                // With text present, the search runs at once. With blank text, the click opens
                // empty text entry instead, so Search also acts as a prompt.
                if (!string.IsNullOrWhiteSpace(_manualPlateLookup))
                {
                    _activeVehicleLookupHit = null;
                    _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                    // A resolved record goes into the shared record context. A null result leaves
                    // the context as it was but still switches to the Vehicle tab and reports the
                    // search as submitted.
                    if (_manualVehicleLookupRecord != null)
                    {
                        _recordContext.SetVehicle(_manualVehicleLookupRecord);
                    }
                    _activeVehicleTab = "Vehicle";
                    _lastCadStatus = "Vehicle plate search submitted.";
                }
                else
                {
                    BeginKeyboardInput("PlateSearch", string.Empty, 12);
                }
                return true;
            }

            SetBounds(1092, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                ClearVehicleLookup();
                return true;
            }

            // The && short-circuits, so the ALPR and recent-plate rows are hit-tested only while
            // the Search tab is showing.
            if (_activeVehicleTab == "Search" &&
                TryHandleVehicleRecentClick(mouseX, mouseY))
            {
                return true;
            }

            // The Owner tab has two targets for the same action: a 220-wide button at raw top 572
            // and a full-width 670-wide row at raw top 388.
            if (_activeVehicleTab == "Owner")
            {
                SetBounds(588, 572, 220, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenVehicleOwnerLookup();
                    return true;
                }

                SetBounds(588, 388, 670, 32, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenVehicleOwnerLookup();
                    return true;
                }
            }

            if (_activeVehicleTab == "History" &&
                TryHandleVehicleHistoryClick(mouseX, mouseY))
            {
                return true;
            }

            // The Vehicle tab repeats owner and impound actions at a second row whose top is
            // 742. Both positions stay live, so a click on either row works.
            if (_activeVehicleTab == "Vehicle")
            {
                SetBounds(588, 786, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenVehicleOwnerLookup();
                    return true;
                }

                SetBounds(794, 786, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    SubmitImpoundReport();
                    return true;
                }

                SetBounds(1000, 786, 170, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginOfficerNoteInput("Vehicle");
                    return true;
                }

                // The attachment button sits directly below the owner button at raw top 828 and
                // shares its left edge and width.
                SetBounds(588, 828, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginCaseAttachmentInput("Vehicle");
                    return true;
                }

                SetBounds(588, 742, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenVehicleOwnerLookup();
                    return true;
                }

                SetBounds(812, 742, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    SubmitImpoundReport();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the current vehicle's owner to Person Search. An owner name that is blank or
        /// contains "Unknown" in any case, such as "UNKNOWN OWNER", is rejected with a status
        /// message, and no other state changes.
        /// </summary>
        private void OpenVehicleOwnerLookup()
        {
            CompuProVehicleRecord vehicle = GetVehicleLookupRecord();
            if (vehicle == null ||
                string.IsNullOrWhiteSpace(vehicle.OwnerName) ||
                vehicle.OwnerName.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _lastCadStatus = "No searchable owner was available from the vehicle record.";
                return;
            }

            // The search text is set even when resolution fails, so Person Search opens with the
            // owner's name filled in. The record context changes only when a record comes back.
            _manualPersonLookup = vehicle.OwnerName;
            _manualPedLookupRecord = ResolveManualPersonLookup(vehicle.OwnerName);
            if (_manualPedLookupRecord != null)
            {
                _recordContext.SetPerson(_manualPedLookupRecord);
            }
            _activePage = "Ped Lookup";
            _activePersonTab = "Profile";
            // The owner name is recorded in _recentPersonSearches whether or not it resolved. The
            // Search button path differs: it records into _recentIdentifiedPeople, and only after
            // a successful lookup.
            AddRecent(_recentPersonSearches, vehicle.OwnerName);
            _lastCadStatus = "Vehicle owner opened in Person Search.";
        }

        /// <summary>
        /// Saves an impound report for the current vehicle. It uses the same rejection rule as the
        /// owner lookup, but applies it to the plate: a null vehicle, a blank plate, or a plate
        /// containing "Unknown" stops it with a status message.
        /// </summary>
        private void SubmitImpoundReport()
        {
            CompuProVehicleRecord vehicle = GetVehicleLookupRecord();
            if (vehicle == null ||
                string.IsNullOrWhiteSpace(vehicle.Plate) ||
                vehicle.Plate.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _lastCadStatus = "No vehicle selected for impound report.";
                return;
            }

            // The notification is shown only after AddImpoundReport returns normally. Any
            // exception inside the block is caught, and the status is set to "Impound report
            // failed."
            try
            {
                // Arguments are the plate, owner name, model, a fixed title, notes built from the
                // vehicle flags tagged "Impound", and the active records name from
                // GetActiveRecordsName.
                _context.DataStore.AddImpoundReport(vehicle.Plate, vehicle.OwnerName, vehicle.Model, "Vehicle impound", BuildLinkedReportNotes(vehicle.Flags, "Impound"), GetActiveRecordsName());
                _lastCadStatus = "Impound report saved for " + vehicle.Plate + ".";
                Rage.Game.DisplayNotification("~b~CompuPro~s~ impound report saved: ~y~" + vehicle.Plate);
            }
            catch
            {
                _lastCadStatus = "Impound report failed.";
            }
        }

        /// <summary>
        /// Handles clicks on the Ped Lookup page with the same shared layout as the vehicle page:
        /// search field, then Search and Clear at the same raw positions. After those come the
        /// Search-tab recent rows, the Priors rows, the Actions grid and the Profile buttons, in
        /// that order.
        /// </summary>
        private bool TryHandlePedLookupClick(int mouseX, int mouseY)
        {
            int searchFieldLeft;
            int searchFieldTop;
            int searchFieldWidth;
            int searchFieldHeight;
            int buttonLeft;
            int buttonTop;
            int buttonWidth;
            int buttonHeight;

            GetRawSearchFieldBoundsPixels(out searchFieldLeft, out searchFieldTop, out searchFieldWidth, out searchFieldHeight);
            if (IsPointInside(mouseX, mouseY, searchFieldLeft, searchFieldTop, searchFieldWidth, searchFieldHeight))
            {
                BeginKeyboardInput("PersonSearch", _manualPersonLookup ?? string.Empty, 28);
                return true;
            }

            SetBounds(954, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                if (!string.IsNullOrWhiteSpace(_manualPersonLookup))
                {
                    // Unlike the plate search, there is no ALPR hit to reset here. On success the
                    // recent list receives the record's FullName rather than the typed text, so a
                    // partial name is stored as the resolved full name.
                    _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
                    if (_manualPedLookupRecord != null)
                    {
                        _recordContext.SetPerson(_manualPedLookupRecord);
                        AddRecent(_recentIdentifiedPeople, _manualPedLookupRecord.FullName);
                    }
                    _activePersonTab = "Profile";
                    _lastCadStatus = "Person search submitted.";
                }
                else
                {
                    BeginKeyboardInput("PersonSearch", string.Empty, 28);
                }
                return true;
            }

            SetBounds(1092, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                ClearPersonLookup();
                return true;
            }

            if (_activePersonTab == "Search" &&
                TryHandlePersonRecentClick(mouseX, mouseY))
            {
                return true;
            }

            if (_activePersonTab == "Priors" &&
                TryHandlePersonPriorsClick(mouseX, mouseY))
            {
                return true;
            }

            // The Actions tab places its buttons at fixed rows 396, 474 and 542. The evidence row
            // is 34 high instead of 42.
            if (_activePersonTab == "Actions")
            {
                SetBounds(588, 396, 220, 44, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenLegalReport(true, "Citation report opened from person actions.");
                    return true;
                }

                SetBounds(836, 396, 220, 44, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenLegalReport(false, "Arrest report opened from person actions.");
                    return true;
                }

                SetBounds(588, 474, 220, 44, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginOfficerNoteInput("Person");
                    return true;
                }

                SetBounds(836, 474, 220, 44, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginCaseAttachmentInput("Person");
                    return true;
                }

                // The three evidence buttons share raw top 542, and each passes its own category
                // string to BeginSeizedEvidenceInput.
                SetBounds(588, 542, 210, 34, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginSeizedEvidenceInput("Narcotics");
                    return true;
                }

                SetBounds(812, 542, 190, 34, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginSeizedEvidenceInput("Weapon");
                    return true;
                }

                SetBounds(1036, 542, 220, 34, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginSeizedEvidenceInput("Other Evidence");
                    return true;
                }
            }

            // Every tab other than Profile ends here. This includes Actions, Priors and Search
            // clicks that hit nothing above, which all return false.
            if (_activePersonTab != "Profile")
            {
                return false;
            }

            // The Profile buttons overlap in raw units, so the order of these checks decides which
            // one wins. The rows at 692 and 676 cover much of the same height, the row at 730
            // touches the bottom of the 692 row, and the first test that matches takes the click.
            SetBounds(588, 692, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                OpenLegalReport(true, "Citation report opened from person profile.");
                return true;
            }

            SetBounds(820, 692, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                OpenLegalReport(false, "Arrest report opened from person profile.");
                return true;
            }

            // The note button starts at raw x 1000, while the arrest button above spans 820 to
            // 1030. Points from x 1000 to about 1030 on this row therefore reach the arrest check
            // first.
            SetBounds(1000, 692, 178, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                BeginOfficerNoteInput("Person");
                return true;
            }

            SetBounds(588, 730, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                BeginCaseAttachmentInput("Person");
                return true;
            }

            // The 676 row repeats the citation and arrest buttons. Most of its height is already
            // claimed by the 692 checks above, so only the strip from 676 to 692 reaches these
            // tests, and it produces the same two reports.
            SetBounds(588, 676, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                OpenLegalReport(true, "Citation report opened from person profile.");
                return true;
            }

            SetBounds(820, 676, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                OpenLegalReport(false, "Arrest report opened from person profile.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles clicks on the Firearm Search page. It follows the same shared layout as the
        /// vehicle and person pages, and its tab-specific areas cover the recent cache rows, the
        /// owner actions, the filtered history and the weapon actions.
        /// </summary>
        private bool TryHandleFirearmLookupClick(int mouseX, int mouseY)
        {
            int searchFieldLeft;
            int searchFieldTop;
            int searchFieldWidth;
            int searchFieldHeight;
            int buttonLeft;
            int buttonTop;
            int buttonWidth;
            int buttonHeight;

            GetRawSearchFieldBoundsPixels(out searchFieldLeft, out searchFieldTop, out searchFieldWidth, out searchFieldHeight);
            if (IsPointInside(mouseX, mouseY, searchFieldLeft, searchFieldTop, searchFieldWidth, searchFieldHeight))
            {
                BeginKeyboardInput("FirearmSearch", _manualFirearmLookup ?? string.Empty, 24);
                return true;
            }

            SetBounds(954, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                if (!string.IsNullOrWhiteSpace(_manualFirearmLookup))
                {
                    _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
                    if (_manualFirearmLookupRecord != null)
                    {
                        _recordContext.SetFirearm(_manualFirearmLookupRecord);
                    }
                    _activeFirearmTab = "Weapon";
                    _lastCadStatus = "Firearm serial search submitted.";
                }
                else
                {
                    BeginKeyboardInput("FirearmSearch", string.Empty, 24);
                }
                return true;
            }

            SetBounds(1092, 278, 126, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
            if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
            {
                // Clear is done inline. It resets the search text and record, clears the firearm
                // from the shared record context, and returns to the Search tab.
                _manualFirearmLookup = null;
                _manualFirearmLookupRecord = null;
                _recordContext.ClearFirearm();
                _activeFirearmTab = "Search";
                _lastCadStatus = "Firearm search cleared.";
                return true;
            }

            if (_activeFirearmTab == "Search" &&
                TryHandleFirearmRecentClick(mouseX, mouseY))
            {
                return true;
            }

            if (_activeFirearmTab == "Owner")
            {
                SetBounds(588, 572, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenFirearmOwnerLookup();
                    return true;
                }

                SetBounds(812, 572, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenFirearmVehicleLookup();
                    return true;
                }

                SetBounds(1036, 572, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    OpenLegalReport(false, "Arrest report opened from firearm owner context.");
                    return true;
                }
            }

            // The History tab reuses the generic filtered shift-history hit test: "Firearm"
            // category only, rows starting at raw 588,392, 670 by 34, and at most 10 rows.
            if (_activeFirearmTab == "History" &&
                TryHandleFilteredShiftHistoryClick(mouseX, mouseY, "Firearm", 588, 392, 670, 34, 10))
            {
                return true;
            }

            if (_activeFirearmTab == "Weapon")
            {
                SetBounds(588, 720, 190, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginOfficerNoteInput("Firearm");
                    return true;
                }

                SetBounds(794, 720, 210, 42, out buttonLeft, out buttonTop, out buttonWidth, out buttonHeight);
                if (IsPointInside(mouseX, mouseY, buttonLeft, buttonTop, buttonWidth, buttonHeight))
                {
                    BeginCaseAttachmentInput("Firearm");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hit-tests two side-by-side columns on the vehicle Search tab, with at most 8 rows each.
        /// ALPR alerts are on the left at x 584 and recent plates on the right at x 944. Rows step
        /// by 42 and are 34 high, so row 3 starts at 387 + 126 = 513 and the 8-unit gaps between
        /// rows hit nothing.
        /// </summary>
        private bool TryHandleVehicleRecentClick(int mouseX, int mouseY)
        {
            int rowLeft;
            int rowTop;
            int rowW;
            int rowH;
            List<AlprHitRecord> alprAlerts = GetCadAlprAlerts();
            for (int i = 0; i < alprAlerts.Count && i < 8; i++)
            {
                SetBounds(584, 387 + (i * 42), 298, 34, out rowLeft, out rowTop, out rowW, out rowH);
                if (IsPointInside(mouseX, mouseY, rowLeft, rowTop, rowW, rowH))
                {
                    OpenVehicleLookupFromHit(alprAlerts[i]);
                    return true;
                }
            }

            for (int i = 0; i < _recentVehicleSearches.Count && i < 8; i++)
            {
                SetBounds(944, 387 + (i * 42), 328, 34, out rowLeft, out rowTop, out rowW, out rowH);
                if (IsPointInside(mouseX, mouseY, rowLeft, rowTop, rowW, rowH))
                {
                    // A recent plate is handled like a typed plate submitted with Search: the ALPR
                    // hit is cleared, the plate is resolved, the context is updated on success,
                    // and the Vehicle tab opens.
                    _manualPlateLookup = _recentVehicleSearches[i];
                    _activeVehicleLookupHit = null;
                    _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                    if (_manualVehicleLookupRecord != null)
                    {
                        _recordContext.SetVehicle(_manualVehicleLookupRecord);
                    }
                    _activeVehicleTab = "Vehicle";
                    _lastCadStatus = "Recent plate opened.";
                    return true;
                }
            }

            return false;
        }

        private bool TryHandlePersonRecentClick(int mouseX, int mouseY)
        {
            int rowLeft;
            int rowTop;
            int rowW;
            int rowH;
            // The list is rebuilt on every click, so a row index maps to whatever the list holds
            // at click time.
            List<string> people = BuildCurrentShiftPeople();

            // Up to 10 current-shift people are listed. The list starts at 430,
            // with a 42-unit pitch.
            for (int i = 0; i < people.Count && i < 10; i++)
            {
                SetBounds(584, 430 + (i * 42), 670, 34, out rowLeft, out rowTop, out rowW, out rowH);
                if (IsPointInside(mouseX, mouseY, rowLeft, rowTop, rowW, rowH))
                {
                    _manualPersonLookup = people[i];
                    _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
                    if (_manualPedLookupRecord != null)
                    {
                        _recordContext.SetPerson(_manualPedLookupRecord);
                    }
                    _activePersonTab = "Profile";
                    _lastCadStatus = "Current-shift person opened.";
                    return true;
                }
            }

            return false;
        }

        private bool TryHandleFirearmRecentClick(int mouseX, int mouseY)
        {
            int rowLeft;
            int rowTop;
            int rowW;
            int rowH;
            // A missing context or data store yields an empty list, so no row can be hit. The
            // store is asked for 8 entries, and the loop also stops at 8.
            List<CachedFirearmRecord> cachedFirearms = _context == null || _context.DataStore == null ? new List<CachedFirearmRecord>() : _context.DataStore.GetRecentFirearmCache(8);
            for (int i = 0; i < cachedFirearms.Count && i < 8; i++)
            {
                SetBounds(588, 392 + (i * 42), 670, 34, out rowLeft, out rowTop, out rowW, out rowH);
                if (IsPointInside(mouseX, mouseY, rowLeft, rowTop, rowW, rowH))
                {
                    // The cached serial number becomes the search text, and it is resolved the
                    // same way as a typed serial.
                    _manualFirearmLookup = cachedFirearms[i].SerialNumber;
                    _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
                    if (_manualFirearmLookupRecord != null)
                    {
                        _recordContext.SetFirearm(_manualFirearmLookupRecord);
                    }
                    _activeFirearmTab = "Weapon";
                    _lastCadStatus = "Recent firearm record opened.";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hit-tests two columns of at most 4 rows: recent citations on the left at x 588 and
        /// recent arrest reports on the right at x 934, each row 315 wide. Twenty records of each
        /// are fetched, but only the first four are clickable. Neither list is filtered by the
        /// current vehicle in this method.
        /// </summary>
        private bool TryHandleVehicleHistoryClick(int mouseX, int mouseY)
        {
            if (_context == null || _context.DataStore == null)
            {
                return false;
            }

            int rowBoundsLeft;
            int rowBoundsTop;
            int rowBoundsWidth;
            int rowBoundsHeight;
            List<CitationRecord> recentCitations = _context.DataStore.GetRecentCitations(20);
            for (int i = 0; i < recentCitations.Count && i < 4; i++)
            {
                SetBounds(588, 392 + (i * 42), 315, 34, out rowBoundsLeft, out rowBoundsTop, out rowBoundsWidth, out rowBoundsHeight);
                if (IsPointInside(mouseX, mouseY, rowBoundsLeft, rowBoundsTop, rowBoundsWidth, rowBoundsHeight))
                {
                    OpenCitationRecord(recentCitations[i]);
                    return true;
                }
            }

            List<ArrestReportRecord> arrestReports = _context.DataStore.GetRecentArrestReports(20);
            for (int i = 0; i < arrestReports.Count && i < 4; i++)
            {
                SetBounds(934, 392 + (i * 42), 315, 34, out rowBoundsLeft, out rowBoundsTop, out rowBoundsWidth, out rowBoundsHeight);
                if (IsPointInside(mouseX, mouseY, rowBoundsLeft, rowBoundsTop, rowBoundsWidth, rowBoundsHeight))
                {
                    OpenArrestRecord(arrestReports[i]);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hit-tests the person Priors tab as one stacked column of 54-high rows starting at raw
        /// top 444, with no gap between rows. Matching citations come first, then matching arrests,
        /// then up to three local background entries placed below a 48-unit offset.
        /// </summary>
        private bool TryHandlePersonPriorsClick(int mouseX, int mouseY)
        {
            if (_context == null || _context.DataStore == null)
            {
                return false;
            }

            int rowBoundsLeft;
            int rowBoundsTop;
            int rowBoundsWidth;
            int rowBoundsHeight;
            // The subject comes from the record context first and the manual lookup record second,
            // and it is empty when neither is set.
            string subject = (_recordContext.CurrentPerson ?? _manualPedLookupRecord) == null ? string.Empty : (_recordContext.CurrentPerson ?? _manualPedLookupRecord).FullName;
            int rowTop = 444;
            // One shown counter is shared by both loops, so citations and arrests together fill at
            // most four rows, citations first. For example, three matching citations leave room
            // for one arrest row.
            int shown = 0;

            List<CitationRecord> citationRows = _context.DataStore.GetRecentCitations(20);
            for (int i = 0; i < citationRows.Count && shown < 4; i++)
            {
                CitationRecord row = citationRows[i];
                // Null or non-matching rows are skipped before rowTop or shown change, so they
                // take no slot and leave no gap.
                if (row == null || !IsSameSubject(subject, row.PersonName))
                {
                    continue;
                }

                SetBounds(588, rowTop, 670, 54, out rowBoundsLeft, out rowBoundsTop, out rowBoundsWidth, out rowBoundsHeight);
                if (IsPointInside(mouseX, mouseY, rowBoundsLeft, rowBoundsTop, rowBoundsWidth, rowBoundsHeight))
                {
                    OpenCitationDetail(row);
                    return true;
                }
                rowTop += 54;
                shown++;
            }

            List<ArrestReportRecord> arrestRows = _context.DataStore.GetRecentArrestReports(20);
            for (int i = 0; i < arrestRows.Count && shown < 4; i++)
            {
                ArrestReportRecord row = arrestRows[i];
                if (row == null || !IsSameSubject(subject, row.PersonName))
                {
                    continue;
                }

                SetBounds(588, rowTop, 670, 54, out rowBoundsLeft, out rowBoundsTop, out rowBoundsWidth, out rowBoundsHeight);
                if (IsPointInside(mouseX, mouseY, rowBoundsLeft, rowBoundsTop, rowBoundsWidth, rowBoundsHeight))
                {
                    OpenArrestDetail(row);
                    return true;
                }
                rowTop += 54;
                shown++;
            }

            // With no matching priors, one row height is skipped before the offset. For example,
            // rowTop goes from 444 to 498, and the +48 places the first local entry at 546. With
            // two citations and one arrest, the first local entry is at 444 + 162 + 48 = 654.
            if (shown == 0)
            {
                rowTop += 54;
            }

            rowTop += 48;
            List<LocalPersonHistoryEntry> localEntries = new List<LocalPersonHistoryEntry>();
            // Any exception while building local history is swallowed. The list then stays empty,
            // and the section has no clickable rows.
            try
            {
                CompuProPedRecord lookupPerson = _recordContext.CurrentPerson ?? _manualPedLookupRecord;
                if (lookupPerson == null && !string.IsNullOrWhiteSpace(subject)) lookupPerson = ResolveManualPersonLookup(subject);
                // The discard drops the method's second output, which is not needed for
                // hit-testing.
                localEntries = BuildDisplayLocalPersonHistoryEntries(lookupPerson, out _);
            }
            catch
            {
            }

            // The cap of three counts list positions, including nulls. A null among the first
            // three entries therefore leaves fewer clickable rows, and it does not advance rowTop.
            for (int i = 0; i < localEntries.Count && i < 3; i++)
            {
                LocalPersonHistoryEntry entry = localEntries[i];
                if (entry == null)
                {
                    continue;
                }

                SetBounds(588, rowTop, 670, 54, out rowBoundsLeft, out rowBoundsTop, out rowBoundsWidth, out rowBoundsHeight);
                if (IsPointInside(mouseX, mouseY, rowBoundsLeft, rowBoundsTop, rowBoundsWidth, rowBoundsHeight))
                {
                    OpenLocalHistoryDetail(entry);
                    return true;
                }
                rowTop += 54;
            }

            return false;
        }

        /// <summary>
        /// Generic hit test for a vertical list of shift-history rows drawn from the 30 most recent
        /// entries. The caller supplies the category filter, the raw rectangle of the first row and
        /// the row cap, and rows step down by 42 each time.
        /// </summary>
        private bool TryHandleFilteredShiftHistoryClick(int mouseX, int mouseY, string categoryFilter, int rawLeft, int rawTop, int rawWidth, int rawHeight, int maxRows)
        {
            if (_context == null || _context.DataStore == null)
            {
                return false;
            }

            List<ShiftHistoryEntry> entries = _context.DataStore.GetRecentShiftHistory(30);
            int shown = 0;
            for (int i = 0; i < entries.Count && shown < maxRows; i++)
            {
                ShiftHistoryEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }
                // A blank filter keeps every non-null entry. Otherwise the entry's category,
                // passed through SafeText, must equal the filter ignoring case.
                if (!string.IsNullOrWhiteSpace(categoryFilter) && !SafeText(entry.Category).Equals(categoryFilter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int rowLeft;
                int rowTop;
                int rowWidth;
                int rowHeight;
                // Rows are positioned by shown rather than i, so filtered-out entries leave no
                // gaps. For example, if the first "Firearm" entry is at list index 5, its row
                // still sits at rawTop.
                SetBounds(rawLeft, rawTop + (shown * 42), rawWidth, rawHeight, out rowLeft, out rowTop, out rowWidth, out rowHeight);
                if (IsPointInside(mouseX, mouseY, rowLeft, rowTop, rowWidth, rowHeight))
                {
                    OpenShiftHistoryEntry(entry);
                    return true;
                }
                shown++;
            }

            return false;
        }

        /// <summary>
        /// Formats a date for the detail window and returns "--/--" when the value is
        /// DateTime.MinValue.
        /// </summary>
        private static string FormatShortDate(DateTime value)
        {
            if (value == DateTime.MinValue)
            {
                return "--/--";
            }
            // ToLocalTime treats a value of Unspecified kind as UTC. The "/" in the format string
            // is replaced by the current culture's date separator.
            return value.ToLocalTime().ToString("MM/dd/yyyy");
        }

        /// <summary>
        /// Fills the _legalDetail fields for a citation and sets the window-open flag. A null
        /// record only sets a status message, so any previously shown detail stays as it was.
        /// </summary>
        private void OpenCitationDetail(CitationRecord record)
        {
            if (record == null)
            {
                _lastCadStatus = "Citation detail unavailable.";
                return;
            }

            // The catalogs are loaded before the offense lookup, because that lookup reads from
            // them.
            EnsureLegalCatalogsLoaded(false);
            OffenseDefinition offense = FindOffenseDefinitionByName(record.Offense);
            // The court case is matched on the kind "Citation", the person, the offense and the
            // plate.
            CourtCaseRecord matchingCase = FindMatchingCourtCase("Citation", record.PersonName, record.Offense, record.Plate);
            // The record's own fine wins when it is positive; otherwise the catalog offense's fine
            // is used, and otherwise 0. For example, a record fine of 0 with an offense fine of
            // 150 displays "$150", and 0 with no catalog match displays "No fine listed".
            int fine = record.Fine > 0 ? record.Fine : (offense == null ? 0 : offense.Fine);
            _legalDetailWindowOpen = true;
            _legalDetailTitle = FirstNonEmpty(record.Offense, "Citation");
            _legalDetailSubtitle = "Citation / " + FirstNonEmpty(record.PersonName, "Unknown Person") + " / " + FirstNonEmpty(record.Plate, "Unknown Plate");
            _legalDetailFine = fine > 0 ? "$" + fine.ToString() : "No fine listed";
            _legalDetailSentence = "Jail: N/A for citation";
            _legalDetailProbation = "Probation: Court discretion";
            _legalDetailOutcome = FormatCourtOutcome(matchingCase);
            _legalDetailNarrative = FirstNonEmpty(record.Notes, "No citation narrative/notes were attached.");
            _legalDetailSource = FirstNonEmpty(record.Provider, "CompuPro") + " / " + FormatShortDate(record.CreatedUtc);
            _lastCadStatus = "Citation detail opened.";
        }

        /// <summary>
        /// Fills the _legalDetail fields for an arrest report. It follows the same pattern as the
        /// citation detail, but the fine, sentence range and probation text come from the catalog
        /// charge definition.
        /// </summary>
        private void OpenArrestDetail(ArrestReportRecord record)
        {
            if (record == null)
            {
                _lastCadStatus = "Arrest detail unavailable.";
                return;
            }

            EnsureLegalCatalogsLoaded(false);
            ChargeDefinition charge = FindChargeDefinitionByName(record.Charge);
            // No plate is passed, so an arrest's court case is matched on the person and the
            // charge only.
            CourtCaseRecord matchingCase = FindMatchingCourtCase("Arrest", record.PersonName, record.Charge, null);
            _legalDetailWindowOpen = true;
            _legalDetailTitle = FirstNonEmpty(record.Charge, "Arrest Charge");
            _legalDetailSubtitle = "Arrest / " + FirstNonEmpty(record.PersonName, "Unknown Person");
            // The fine comes only from the catalog charge. With no charge, or a charge fine of 0,
            // the text reads "Court discretion".
            _legalDetailFine = charge != null && charge.Fine > 0 ? "$" + charge.Fine.ToString() : "Court discretion";
            _legalDetailSentence = charge == null ? "Sentence: Court discretion" : "Sentence: " + FirstNonEmpty(charge.MinimumSentence, "None") + " - " + FirstNonEmpty(charge.MaximumSentence, "Court discretion");
            // Negative probation chances are clamped, so a stored -5 displays as "0%".
            _legalDetailProbation = charge == null ? "Probation: Court discretion" : "Probation chance: " + Math.Max(0, charge.ProbationChance).ToString() + "%";
            _legalDetailOutcome = FormatCourtOutcome(matchingCase);
            _legalDetailNarrative = FirstNonEmpty(record.Notes, "No arrest narrative/notes were attached.");
            _legalDetailSource = FirstNonEmpty(record.Provider, "CompuPro") + " / " + FormatShortDate(record.CreatedUtc);
            _lastCadStatus = "Arrest charge detail opened.";
        }

        /// <summary>
        /// Shows a local background entry in the detail window. Entries that IsWarrantHistoryEntry
        /// accepts are routed to the generated warrant view, and every other entry gets fixed N/A
        /// fine and probation text.
        /// </summary>
        private void OpenLocalHistoryDetail(LocalPersonHistoryEntry entry)
        {
            if (entry == null)
            {
                _lastCadStatus = "Background detail unavailable.";
                return;
            }

            if (IsWarrantHistoryEntry(entry))
            {
                OpenGeneratedWarrantDetail(entry);
                return;
            }

            _legalDetailWindowOpen = true;
            _legalDetailTitle = FirstNonEmpty(entry.Title, "Agency Background");
            _legalDetailSubtitle = FirstNonEmpty(entry.Category, "Background Prior") + " / " + FormatShortDate(entry.EventUtc);
            _legalDetailFine = "N/A";
            _legalDetailSentence = "Sentence: " + FirstNonEmpty(entry.Outcome, "Closed / provider-generated");
            _legalDetailProbation = "Probation: N/A";
            _legalDetailOutcome = "Outcome: " + FirstNonEmpty(entry.Outcome, "Closed");
            _legalDetailNarrative = FirstNonEmpty(entry.Detail, "No generated background detail was attached.");
            _legalDetailSource = "Generated agency background";
            _lastCadStatus = "Agency background detail opened.";
        }

        /// <summary>
        /// Builds warrant detail text by keyword matching on the title. The first matching branch
        /// wins, in this order: failure to appear, probation, unpaid or fine, officer safety or
        /// weapons, misdemeanor. If none matches, the defaults set above remain. For example,
        /// "Failure to Appear - Unpaid Fine" takes the first branch. A null entry is handled
        /// throughout, with the title "Active Warrant" and the current time.
        /// </summary>
        private void OpenGeneratedWarrantDetail(LocalPersonHistoryEntry entry)
        {
            string title = FirstNonEmpty(entry == null ? null : entry.Title, "Active Warrant");
            // The title is lowercased once so that the lowercase keyword tests below match any
            // case.
            string lowerTitle = title.ToLowerInvariant();
            string bond = "Bond/fine: Court discretion";
            string action = "Pickup / court appearance required";
            string probation = "Probation: N/A";
            if (lowerTitle.IndexOf("failure to appear") >= 0)
            {
                bond = "Bond/fine: $250 - $1,500";
                action = "Bench warrant / appear before court";
                probation = "Probation: Possible if tied to original case";
            }
            else if (lowerTitle.IndexOf("probation") >= 0)
            {
                bond = "Bond/fine: Court hold";
                action = "Probation violation review / possible remand";
                probation = "Probation: Active / review required";
            }
            else if (lowerTitle.IndexOf("unpaid") >= 0 || lowerTitle.IndexOf("fine") >= 0)
            {
                bond = "Bond/fine: Outstanding court balance";
                action = "Court compliance review";
                probation = "Probation: Usually N/A";
            }
            else if (lowerTitle.IndexOf("officer safety") >= 0 || lowerTitle.IndexOf("weapons") >= 0)
            {
                bond = "Bond/fine: Verify with court";
                action = "Pickup warrant / officer safety advisory";
                probation = "Probation: Court discretion";
            }
            else if (lowerTitle.IndexOf("misdemeanor") >= 0)
            {
                bond = "Bond/fine: $500 - $2,500";
                action = "Misdemeanor warrant / booking or court appearance";
                probation = "Probation: Possible";
            }

            _legalDetailWindowOpen = true;
            _legalDetailTitle = title;
            // A null entry dates the subtitle with DateTime.UtcNow, which FormatShortDate then
            // converts to local time.
            _legalDetailSubtitle = FirstNonEmpty(entry == null ? null : entry.Category, "Active Warrant") + " / " + FormatShortDate(entry == null ? DateTime.UtcNow : entry.EventUtc);
            _legalDetailFine = bond;
            _legalDetailSentence = action;
            _legalDetailProbation = probation;
            _legalDetailOutcome = "Status: " + FirstNonEmpty(entry == null ? null : entry.Outcome, "Active warrant");
            _legalDetailNarrative = FirstNonEmpty(entry == null ? null : entry.Detail, "Provider only reported an active warrant. CompuPro generated a supplemental reason so the officer can see what the warrant is likely tied to. Confirm with dispatch/provider records before final enforcement.");
            _legalDetailSource = "Provider warrant flag / CompuPro generated detail";
            _lastCadStatus = "Warrant detail opened.";
        }
    }
}
