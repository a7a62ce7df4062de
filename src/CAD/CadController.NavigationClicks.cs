/*
 * Maps mouse clicks on the in-game computer screen to page changes, report openings, settings
 * changes and text-field edits. Each TryHandle method tests the click against layout rectangles
 * and returns true only when one of them contains the point. Every rectangle is written in raw
 * layout coordinates and converted by SetBounds, so hit tests follow the configured anchor and
 * display scale. Clicks mostly update shared state such as _activePage, _selectedIndex and
 * _lastCadStatus, or open a text field through BeginKeyboardInput. HandleKeyboardInputFrame then
 * edits _keyboardInputValue each frame until Enter applies it or Escape cancels. Seized evidence
 * falls back to the current record context when the traffic stop has no subject or plate, but the
 * traffic-stop case file does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LSPD_First_Response.Mod.API;
using PatrolSuite.Core;
using PatrolSuite.CAD.Models;
using PatrolSuite.Data;
using PatrolSuite.Providers.Records;
using Rage;
using Rage.Native;
using RawCanvasUI;
using CourtCaseRecord = PatrolSuite.Data.CourtCaseRecord;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Hit test for a main content row given its normalized y position. The rectangle comes
        /// from GetRawMainRowBoundsPixels, so on some pages the same y maps to a search field or
        /// form field rather than a full-width row.
        /// </summary>
        private bool IsInsideMainRow(int mouseX, int mouseY, float y)
        {
            int left, top, width, height;
            GetRawMainRowBoundsPixels(y, out left, out top, out width, out height);
            return IsPointInside(mouseX, mouseY, left, top, width, height);
        }

        /// <summary>
        /// Tests header button 0, then button 1. Either hit switches the page and resets
        /// _selectedAlprAlertIndex to -1; the method returns false when neither contains the point.
        /// </summary>
        private bool TryHandleTopButtonClick(int mouseX, int mouseY)
        {
            int left, top, width, height;
            GetTopButtonBoundsPixels(0, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                _activePage = "Officer Profile";
                _selectedAlprAlertIndex = -1;
                return true;
            }

            GetTopButtonBoundsPixels(1, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                _activePage = "Settings";
                _selectedAlprAlertIndex = -1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// One sidebar item per _homeItems entry. The loop returns on the first item containing the
        /// point, so only one item can be selected per click.
        /// </summary>
        private bool TryHandleSidebarClick(int mouseX, int mouseY)
        {
            for (int i = 0; i < _homeItems.Count; i++)
            {
                int left, top, width, height;
                GetSidebarItemBoundsPixels(i, out left, out top, out width, out height);
                if (!IsPointInside(mouseX, mouseY, left, top, width, height))
                {
                    continue;
                }

                // The index and alert reset are applied before the label check, so they also
                // happen when the close entry is clicked.
                _selectedIndex = i;
                _selectedAlprAlertIndex = -1;
                string label = _homeItems[i];
                // The close entry closes the controller instead of opening a navigation page.
                if (label == "Close CompuPro")
                {
                    Close();
                    return true;
                }

                OpenNavigationPage(label);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The Home page lists the home items on the main rows, in _homeItems order; a click acts
        /// as selecting that item with the keys.
        /// </summary>
        private bool TryHandleHomeClick(int mouseX, int mouseY)
        {
            // Row i is tested at y = 0.225 + 0.045 * i, which GetRawMainRowBoundsPixels rounds
            // back to row index i. For i = 2, y is 0.315 and the raw row top is 294 + 2 * 44 =
            // 382.
            for (int i = 0; i < _homeItems.Count; i++)
            {
                if (!IsInsideMainRow(mouseX, mouseY, 0.225f + (i * 0.045f)))
                {
                    continue;
                }

                _selectedIndex = i;
                _selectedAlprAlertIndex = -1;
                // SelectCurrent runs after _selectedIndex is set, so it acts on the clicked item.
                SelectCurrent();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Three buttons share raw y 874: citation report, arrest report and a context refresh. The
        /// refresh only rewrites the status line from GetActiveCalloutSnapshotCached and never
        /// changes the page.
        /// </summary>
        private bool TryHandleActiveCalloutClick(int mouseX, int mouseY)
        {
            int left, top, width, height;

            SetBounds(588, 874, 190, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                OpenLegalReport(true, "Citation report opened from active callout context.");
                return true;
            }

            SetBounds(812, 874, 190, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                OpenLegalReport(false, "Arrest report opened from active callout context.");
                return true;
            }

            SetBounds(1036, 874, 220, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                ActiveCalloutSnapshot snapshot = GetActiveCalloutSnapshotCached();
                // A null or unavailable snapshot yields a status message rather than an exception.
                // A snapshot with an empty name is reported with the generic label that
                // FirstNonEmpty receives as fallback.
                if (snapshot == null || !snapshot.Available)
                {
                    _lastCadStatus = "No active callout context available to refresh.";
                }
                else
                {
                    _lastCadStatus = "Active callout context refreshed: " + FirstNonEmpty(new string[] { snapshot.Name, "Active Callout" }) + ".";
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two rows of three buttons. Raw y 658 starts seized-evidence input for one of three fixed
        /// categories. Raw y 790 opens a citation or arrest report, or attaches the session as a
        /// case file. The x positions 588, 812 and 1036 match the active-callout buttons.
        /// </summary>
        private bool TryHandleTrafficStopSessionClick(int mouseX, int mouseY)
        {
            int left, top, width, height;

            SetBounds(588, 658, 210, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                // The category string becomes part of the input field name, so it must survive the
                // round trip through GetSeizedEvidenceCategoryFromField.
                BeginSeizedEvidenceInput("Narcotics");
                return true;
            }

            SetBounds(812, 658, 190, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                BeginSeizedEvidenceInput("Weapon");
                return true;
            }

            SetBounds(1036, 658, 220, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                BeginSeizedEvidenceInput("Other Evidence");
                return true;
            }

            SetBounds(588, 790, 190, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                OpenLegalReport(true, "Citation report opened from traffic-stop session.");
                return true;
            }

            SetBounds(812, 790, 190, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                OpenLegalReport(false, "Arrest report opened from traffic-stop session.");
                return true;
            }

            SetBounds(1036, 790, 220, 34, out left, out top, out width, out height);
            if (IsPointInside(mouseX, mouseY, left, top, width, height))
            {
                SaveTrafficStopSessionCaseFile();
                return true;
            }

            return false;
        }


        /// <summary>
        /// Matches any field name starting with the prefix, ignoring case. A null or blank field is
        /// not a match.
        /// </summary>
        private static bool IsPauseCaseAttachmentInputField(string field)
        {
            return !string.IsNullOrWhiteSpace(field) &&
                   field.StartsWith("PauseCaseAttachment:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed text after the first colon. The default source is returned when
        /// there is no colon, the colon is the last character, or only whitespace follows. For
        /// "PauseCaseAttachment: Radar " the result is "Radar".
        /// </summary>
        private static string GetPauseCaseAttachmentSourceFromField(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return "Pause Computer";
            }

            int index = field.IndexOf(':');
            if (index < 0 || index >= field.Length - 1)
            {
                return "Pause Computer";
            }

            string value = field.Substring(index + 1).Trim();
            return string.IsNullOrWhiteSpace(value) ? "Pause Computer" : value;
        }

        /// <summary>
        /// Cleans the category, then refuses to open the field unless a traffic stop session is
        /// active or the record context holds a person name or plate. The category travels in the
        /// field name after "SeizedEvidence:" so it can be read back when input ends.
        /// </summary>
        private void BeginSeizedEvidenceInput(string category)
        {
            category = CleanRuntimeString(category, 32);
            // Passed through CleanRuntimeString with a limit of 32; a blank result falls back to
            // "Evidence".
            if (string.IsNullOrWhiteSpace(category)) category = "Evidence";

            // The record context is only consulted when no traffic stop session is found.
            if (!RefreshTrafficStopSessionContext())
            {
                string personName;
                string plate;
                string firearm;
                GetCurrentRecordContextKeys(out personName, out plate, out firearm);
                if (string.IsNullOrWhiteSpace(personName) && string.IsNullOrWhiteSpace(plate))
                {
                    _lastCadStatus = "Select a person/vehicle or open an active traffic stop before adding evidence.";
                    return;
                }
            }

            // The 96-character limit matches the limit SaveSeizedEvidenceFromInput applies to the
            // item name.
            BeginKeyboardInput("SeizedEvidence:" + category, string.Empty, 96);
            _lastCadStatus = "Add seized evidence: " + category + ".";
        }

        private static bool IsSeizedEvidenceInputField(string field)
        {
            return !string.IsNullOrWhiteSpace(field) &&
                   field.StartsWith("SeizedEvidence:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reverses the prefix built in BeginSeizedEvidenceInput. "SeizedEvidence:Weapon" yields
        /// "Weapon", while "SeizedEvidence:" or a null field yields "Evidence".
        /// </summary>
        private static string GetSeizedEvidenceCategoryFromField(string field)
        {
            if (string.IsNullOrWhiteSpace(field)) return "Evidence";
            int index = field.IndexOf(':');
            if (index < 0 || index >= field.Length - 1) return "Evidence";
            string value = field.Substring(index + 1).Trim();
            return string.IsNullOrWhiteSpace(value) ? "Evidence" : value;
        }

        /// <summary>
        /// Saves one evidence item linked to a subject name, a plate, or both. The traffic stop
        /// session is tried first. The record context is used only when the session gives neither a
        /// name nor a plate, so a session plate takes precedence over a separately selected
        /// vehicle.
        /// </summary>
        private void SaveSeizedEvidenceFromInput(string category, string itemName)
        {
            try
            {
                // Without a data store the entry is dropped with no status message.
                if (_context == null || _context.DataStore == null) return;

                itemName = CleanRuntimeString(itemName, 96);
                // An item that is empty after cleaning counts as a cancel, so submitting a blank
                // field writes nothing.
                if (string.IsNullOrWhiteSpace(itemName))
                {
                    _lastCadStatus = "Seized evidence entry cancelled.";
                    return;
                }

                string personName = string.Empty;
                string plate = string.Empty;

                if (RefreshTrafficStopSessionContext())
                {
                    CompuProPedRecord subject = ResolveTrafficStopSessionSubjectRecord();
                    // A subject that IsEmptyPersonRecord rejects contributes no name, which leaves
                    // the plate as the only link.
                    personName = subject != null && !IsEmptyPersonRecord(subject) ? SafeText(subject.FullName) : string.Empty;
                    plate = NormalizePlateText(_trafficStopSessionPlate);
                }

                if (string.IsNullOrWhiteSpace(personName) && string.IsNullOrWhiteSpace(plate))
                {
                    string contextPerson;
                    string contextPlate;
                    string contextFirearm;
                    GetCurrentRecordContextKeys(out contextPerson, out contextPlate, out contextFirearm);
                    personName = contextPerson;
                    plate = contextPlate;
                }

                if (string.IsNullOrWhiteSpace(personName) && string.IsNullOrWhiteSpace(plate))
                {
                    _lastCadStatus = "Link a traffic stop plate or identify the subject before adding evidence.";
                    return;
                }

                // Subject and plate sentences are appended only for non-blank values. With only a
                // plate, the detail ends with " Plate: " plus the normalized plate and a full
                // stop.
                string detail = "Seized during traffic stop / CAD evidence intake.";
                if (!string.IsNullOrWhiteSpace(personName)) detail += " Subject: " + personName + ".";
                if (!string.IsNullOrWhiteSpace(plate)) detail += " Plate: " + plate + ".";

                // Any exception from here or the steps above is caught below and reported in the
                // log and status line, not thrown to the caller.
                _context.DataStore.AddSeizedEvidence(category, itemName, detail, personName, plate, "CompuPro");
                _lastCadStatus = "Seized evidence added: " + Shorten(category + " - " + itemName, 48) + ".";
                Rage.Game.DisplayNotification("~b~CompuPro~s~ seized evidence added: ~y~" + Shorten(itemName, 42));
            }
            catch (Exception ex)
            {
                Logger.Warn("Seized evidence save failed: " + ex.Message);
                _lastCadStatus = "Seized evidence save failed.";
            }
        }

        /// <summary>
        /// Attaches the current traffic stop as a case-file entry. Unlike seized evidence, it
        /// requires an active session and never falls back to the record context.
        /// </summary>
        private void SaveTrafficStopSessionCaseFile()
        {
            try
            {
                if (_context == null || _context.DataStore == null)
                {
                    return;
                }

                if (!RefreshTrafficStopSessionContext())
                {
                    _lastCadStatus = "No active traffic stop is available to attach.";
                    return;
                }

                CompuProPedRecord subject = ResolveTrafficStopSessionSubjectRecord();
                string personName = subject != null && !IsEmptyPersonRecord(subject) ? SafeText(subject.FullName) : string.Empty;
                string plate = NormalizePlateText(_trafficStopSessionPlate);

                if (string.IsNullOrWhiteSpace(personName) && string.IsNullOrWhiteSpace(plate))
                {
                    _lastCadStatus = "No traffic stop subject or plate is linked yet.";
                    return;
                }

                // When a plate is linked, the best matching evidence record for that plate is
                // summarized as "title / detail". Each part has its own fallback text.
                string roadWatchSummary = string.Empty;
                if (!string.IsNullOrWhiteSpace(plate))
                {
                    RoadWatchEvidenceRecord bestEvidence = _context.DataStore.FindBestRoadWatchEvidenceForCitation(plate);
                    if (bestEvidence != null)
                    {
                        roadWatchSummary = "RoadWatch: " + FirstNonEmpty(new string[] { bestEvidence.Title, "Evidence" }) +
                                           " / " + FirstNonEmpty(new string[] { bestEvidence.Detail, "No detail" });
                    }
                }

                // The subject text built from name and plate becomes the attachment title after
                // "Traffic Stop Session - ".
                string subjectName = BuildCurrentContextSubject(personName, plate, string.Empty);
                string summary = "Traffic stop workspace snapshot.";
                if (!string.IsNullOrWhiteSpace(roadWatchSummary))
                {
                    summary += " " + roadWatchSummary;
                }

                // Person and plate are passed as resolved above, so either may be empty but not
                // both.
                _context.DataStore.AddCaseAttachment("Traffic Stop Session", personName, plate, String.Empty, "Traffic Stop Session - " + subjectName, summary);
                _lastCadStatus = "Traffic stop session attached to case file.";
                Rage.Game.DisplayNotification("~b~CompuPro~s~ traffic stop session attached to case file.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Traffic stop session case file save failed: " + ex.Message);
                _lastCadStatus = "Traffic stop case file save failed.";
            }
        }

        /// <summary>
        /// Month mode shows at most 5 entries in narrow cells 48 raw pixels apart at x 650. The
        /// other tabs list up to 10 wide rows 42 pixels apart at x 588. A click in row i opens
        /// entries[i].
        /// </summary>
        private bool TryHandleCalendarClick(int mouseX, int mouseY)
        {
            if (_context == null || _context.DataStore == null) return false;

            int left, top, width, height;
            bool monthMode = String.Equals(_activeCalendarTab, "Month", StringComparison.OrdinalIgnoreCase);
            // The same cap is passed to the builder, so the list never holds more entries than
            // there are rows.
            List<object> entries = BuildCalendarClickEntries(_activeCalendarTab, monthMode ? 5 : 10);
            // count is the smaller of the entry count and the cap; for example, 3 entries in month
            // mode give 3 tested cells.
            int count = entries.Count < (monthMode ? 5 : 10) ? entries.Count : (monthMode ? 5 : 10);

            for (int i = 0; i < count; i++)
            {
                int y = monthMode ? 332 + i * 48 : 332 + i * 42;
                int rawWidth = monthMode ? 84 : 670;
                int rawHeight = monthMode ? 40 : 34;
                int rawLeft = monthMode ? 650 : 588;
                SetBounds(rawLeft, y, rawWidth, rawHeight, out left, out top, out width, out height);

                if (IsPointInside(mouseX, mouseY, left, top, width, height))
                {
                    OpenCalendarEntry(entries[i]);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the clickable list for a calendar tab, stopping at maxCount. Month takes
        /// unresolved court cases, then fills remaining room with citations, arrests and impounds.
        /// Court takes all court cases, including resolved ones. Reports takes the three report
        /// kinds, Shift takes shift history, and any other mode returns an empty list.
        /// </summary>
        private List<object> BuildCalendarClickEntries(string mode, int maxCount)
        {
            List<object> entries = new List<object>();
            if (_context == null || _context.DataStore == null) return entries;

            // FirstNonEmpty receives "Month" as the fallback for a null or blank mode.
            mode = FirstNonEmpty(new string[] { mode, "Month" });

            if (mode.Equals("Court", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("Month", StringComparison.OrdinalIgnoreCase))
            {
                List<CourtCaseRecord> courtCases = _context.DataStore.GetRecentCourtCases(30);
                // Sorts ascending by court date. A null record or missing date maps to
                // DateTime.MaxValue, so undated cases sort to the end.
                courtCases.Sort(delegate(CourtCaseRecord a, CourtCaseRecord b)
                {
                    return NullableDate(a == null ? (DateTime?)null : a.CourtDateUtc).CompareTo(NullableDate(b == null ? (DateTime?)null : b.CourtDateUtc));
                });
                for (int i = 0; i < courtCases.Count && entries.Count < maxCount; i++)
                {
                    // The resolved filter applies only in Month mode; in Court mode the condition
                    // is always true for non-null cases.
                    if (courtCases[i] != null && (!mode.Equals("Month", StringComparison.OrdinalIgnoreCase) || !courtCases[i].Resolved)) entries.Add(courtCases[i]);
                }
            }

            // In Month mode this block runs only if court cases left room. Each report kind is
            // fetched with a limit of 30.
            if (mode.Equals("Reports", StringComparison.OrdinalIgnoreCase) ||
                (mode.Equals("Month", StringComparison.OrdinalIgnoreCase) && entries.Count < maxCount))
            {
                List<CitationRecord> citations = _context.DataStore.GetRecentCitations(30);
                // Report kinds fill in a fixed order: citations, then arrests, then impounds. With
                // maxCount 10 and ten citations, no arrests or impounds are listed.
                for (int i = 0; i < citations.Count && entries.Count < maxCount; i++) if (citations[i] != null) entries.Add(citations[i]);

                List<ArrestReportRecord> arrests = _context.DataStore.GetRecentArrestReports(30);
                for (int i = 0; i < arrests.Count && entries.Count < maxCount; i++) if (arrests[i] != null) entries.Add(arrests[i]);

                List<ImpoundReportRecord> impounds = _context.DataStore.GetRecentImpoundReports(30);
                for (int i = 0; i < impounds.Count && entries.Count < maxCount; i++) if (impounds[i] != null) entries.Add(impounds[i]);
            }

            if (mode.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                // Shift history is fetched with maxCount directly, since only shift entries fill
                // the list in this mode.
                List<ShiftHistoryEntry> shifts = _context.DataStore.GetRecentShiftHistory(maxCount);
                for (int i = 0; i < shifts.Count && entries.Count < maxCount; i++) if (shifts[i] != null) entries.Add(shifts[i]);
            }

            return entries;
        }

        /// <summary>
        /// Dispatches on the runtime type of a calendar entry. Court cases open the court page on
        /// the tab matching their resolved flag. Citations, arrests and shift entries use their own
        /// open methods. Impounds open a vehicle lookup when the plate is usable, and anything else
        /// only updates the status line.
        /// </summary>
        private void OpenCalendarEntry(object entry)
        {
            if (entry is CourtCaseRecord)
            {
                CourtCaseRecord court = (CourtCaseRecord)entry;
                _activePage = "Court Cases";
                _activeCourtTab = court.Resolved ? "Resolved" : "Pending";
                _lastCadStatus = "Calendar opened court case: " + SafeText(court.Subject) + ".";
            }
            else if (entry is CitationRecord)
            {
                OpenCitationRecord((CitationRecord)entry);
            }
            else if (entry is ArrestReportRecord)
            {
                OpenArrestRecord((ArrestReportRecord)entry);
            }
            else if (entry is ImpoundReportRecord)
            {
                ImpoundReportRecord impound = (ImpoundReportRecord)entry;
                // A blank or unknown plate leaves the page unchanged. Otherwise the plate is
                // looked up and, if a record is found, set as the current vehicle context. The
                // page switches to Vehicle Lookup even when the lookup returns null.
                if (!String.IsNullOrWhiteSpace(impound.Plate) && !IsUnknownText(impound.Plate))
                {
                    _manualPlateLookup = impound.Plate;
                    _manualVehicleLookupRecord = ResolveManualPlateLookup(impound.Plate);
                    if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
                    _activePage = "Vehicle Lookup";
                    _activeVehicleTab = "Vehicle";
                    _lastCadStatus = "Calendar opened impounded vehicle: " + impound.Plate + ".";
                }
                else
                {
                    _lastCadStatus = "Calendar entry selected.";
                }
            }
            else if (entry is ShiftHistoryEntry)
            {
                OpenShiftHistoryEntry((ShiftHistoryEntry)entry);
            }
            else
            {
                _lastCadStatus = "Calendar entry selected.";
            }
        }

        /// <summary>
        /// Maps a missing date to DateTime.MaxValue, so it compares as later than any real date.
        /// </summary>
        private static DateTime NullableDate(DateTime? value)
        {
            return value.HasValue ? value.Value : DateTime.MaxValue;
        }

        /// <summary>
        /// Four profile rows, 40 raw pixels apart from raw top 322. Each row opens a text field
        /// prefilled with the current config value, limited to 18 characters for badge, 28 for rank
        /// and callsign, and 36 for department.
        /// </summary>
        private bool TryHandleOfficerProfileClick(int mouseX, int mouseY)
        {
            for (int i = 0; i < 4; i++)
            {
                int left, top, width, height;
                GetProfileRowBoundsPixels(i, out left, out top, out width, out height);
                if (!IsPointInside(mouseX, mouseY, left, top, width, height))
                {
                    continue;
                }

                if (i == 0) BeginKeyboardInput("Badge", _context.Config.PatrolLinkCad.OfficerBadgeNumber, 18);
                else if (i == 1) BeginKeyboardInput("Rank", _context.Config.PatrolLinkCad.OfficerRank, 28);
                else if (i == 2) BeginKeyboardInput("Callsign", _context.Config.PatrolLinkCad.OfficerCallsign, 28);
                else if (i == 3) BeginKeyboardInput("Department", _context.Config.PatrolLinkCad.OfficerDepartment, 36);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Settings hit testing runs in three passes. It tests five system rows from raw top 312,
        /// five visual rows from raw top 568, then two action buttons at raw y 816. The first hit
        /// returns, so overlapping rectangles resolve in that order.
        /// </summary>
        private bool TryHandleSettingsClick(int mouseX, int mouseY)
        {
            for (int i = 0; i < 5; i++)
            {
                int left, top, width, height;
                GetSettingsSystemRowBoundsPixels(i, out left, out top, out width, out height);
                if (!IsPointInside(mouseX, mouseY, left, top, width, height))
                {
                    continue;
                }

                if (i == 3)
                {
                    // Clearing _activeCalloutProbeComplete lets code that reads the flag treat the
                    // callout probe as not yet done.
                    _activeCalloutProbeComplete = false;
                    _lastCadStatus = "Callout bridge status refreshed.";
                    return true;
                }
                else if (i == 4)
                {
                    OpenDisplayPlacementEditor();
                    return true;
                }
                else
                {
                    // Rows 0, 1 and 2 only set a status message, and rows 1 and 2 share the same
                    // message.
                    _lastCadStatus = i == 0 ? "Records provider status shown." : "Provider truth status shown.";
                    return true;
                }
            }

            for (int i = 0; i < 5; i++)
            {
                int left, top, width, height;
                GetSettingsVisualRowBoundsPixels(i, out left, out top, out width, out height);
                if (!IsPointInside(mouseX, mouseY, left, top, width, height))
                {
                    continue;
                }

                if (i == 0)
                {
                    BeginKeyboardInput("AgencyTitle", GetCadAgencyTitle(), 48);
                    _lastCadStatus = "Agency title editor opened.";
                }
                else if (i == 1)
                {
                    CycleCadColorPalette();
                    _lastCadStatus = "CompuPro color palette changed.";
                }
                else if (i == 2)
                {
                    // Toggles the background flag directly in the config; the status text reports
                    // the new state.
                    _context.Config.PatrolLinkCad.CadCustomBackground = !_context.Config.PatrolLinkCad.CadCustomBackground;
                    _lastCadStatus = "CompuPro custom background " + (_context.Config.PatrolLinkCad.CadCustomBackground ? "enabled." : "disabled.");
                }
                else if (i == 3)
                {
                    CycleCadBackgroundOpacity();
                    _lastCadStatus = "CompuPro background opacity adjusted.";
                }
                else if (i == 4)
                {
                    CycleCadDisplayScale();
                    _lastCadStatus = "CompuPro display scale adjusted.";
                }
                return true;
            }

            int editLeft, editTop, editWidth, editHeight;
            GetSettingsActionButtonBoundsPixels(0, out editLeft, out editTop, out editWidth, out editHeight);
            // The first action button does the same as system row 4.
            if (IsPointInside(mouseX, mouseY, editLeft, editTop, editWidth, editHeight))
            {
                OpenDisplayPlacementEditor();
                return true;
            }

            int resetLeft, resetTop, resetWidth, resetHeight;
            GetSettingsActionButtonBoundsPixels(1, out resetLeft, out resetTop, out resetWidth, out resetHeight);
            if (IsPointInside(mouseX, mouseY, resetLeft, resetTop, resetWidth, resetHeight))
            {
                // The second action button restores the default position and scale.
                ResetCadDisplayPosition();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Index 0 is the left header button, and every other index maps to the right one.
        /// </summary>
        private void GetTopButtonBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            if (index == 0) SetBounds(1250, 100, 150, 34, out left, out top, out width, out height);
            else SetBounds(1420, 100, 130, 34, out left, out top, out width, out height);
        }

        /// <summary>
        /// Example: item 3 has raw top 274 + 3 * 42 = 400 and height 34, leaving an 8-pixel gap
        /// between items.
        /// </summary>
        private void GetSidebarItemBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            SetBounds(278, 274 + (index * 42), 222, 34, out left, out top, out width, out height);
        }

        private void GetProfileRowBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            SetBounds(604, 322 + (index * 40), 670, 32, out left, out top, out width, out height);
        }

        /// <summary>
        /// Returns the visual settings row bounds, not the system row bounds.
        /// </summary>
        private void GetSettingsRowBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            GetSettingsVisualRowBoundsPixels(index, out left, out top, out width, out height);
        }

        private void GetSettingsSystemRowBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            SetBounds(588, 312 + (index * 38), 670, 36, out left, out top, out width, out height);
        }

        private void GetSettingsVisualRowBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            SetBounds(588, 568 + (index * 38), 670, 36, out left, out top, out width, out height);
        }

        private void GetSettingsActionButtonBoundsPixels(int index, out int left, out int top, out int width, out int height)
        {
            if (index == 0) SetBounds(588, 816, 220, 38, out left, out top, out width, out height);
            else SetBounds(832, 816, 220, 38, out left, out top, out width, out height);
        }

        private void GetRawSearchFieldBoundsPixels(out int left, out int top, out int width, out int height)
        {
            SetBounds(568, 278, 365, 42, out left, out top, out width, out height);
        }

        /// <summary>
        /// Resolves the rectangle for a main row at normalized y. Lookup pages map every y to the
        /// search field. The citation and arrest forms map three y values to their name, plate and
        /// amount fields. Otherwise y becomes a row index spaced 44 raw pixels from raw top 294.
        /// </summary>
        private void GetRawMainRowBoundsPixels(float y, out int left, out int top, out int width, out int height)
        {
            if (_activePage == "Vehicle Lookup" || _activePage == "Ped Lookup")
            {
                SetBounds(568, 278, 365, 42, out left, out top, out width, out height);
                return;
            }

            if (_activePage == "Citation Writer")
            {
                // The name field uses a tolerance of 0.010, while the plate and amount fields use
                // 0.020. Form y values that match none of them fall through to the generic row
                // formula.
                if (Math.Abs(y - 0.225f) < 0.010f)
                {
                    // Citation Writer name field.
                    SetBounds(604, 496, 670, 32, out left, out top, out width, out height);
                    return;
                }

                if (Math.Abs(y - 0.405f) < 0.020f)
                {
                    // Citation Writer plate field.
                    SetBounds(604, 576, 670, 32, out left, out top, out width, out height);
                    return;
                }

                if (Math.Abs(y - 0.450f) < 0.020f)
                {
                    // Fine/amount field. Do not use the full-width main row.
                    SetBounds(604, 638, 180, 42, out left, out top, out width, out height);
                    return;
                }
            }

            if (_activePage == "Arrest Report")
            {
                if (Math.Abs(y - 0.225f) < 0.010f)
                {
                    // Arrest Report name field.
                    SetBounds(604, 496, 670, 32, out left, out top, out width, out height);
                    return;
                }

                if (Math.Abs(y - 0.405f) < 0.020f)
                {
                    // Arrest Report plate field.
                    SetBounds(604, 576, 670, 32, out left, out top, out width, out height);
                    return;
                }

                if (Math.Abs(y - 0.450f) < 0.020f)
                {
                    // Charge/amount field. Do not use the full-width main row.
                    SetBounds(604, 638, 180, 42, out left, out top, out width, out height);
                    return;
                }
            }

            // Example: y = 0.36 gives 0.135 / 0.045 = 3, so the raw top is 294 + 132 = 426. A y
            // below 0.2025 rounds to a negative index and maps to the search field.
            int rowIndex = (int)Math.Round((y - 0.225f) / 0.045f);
            if (rowIndex < 0)
            {
                SetBounds(568, 278, 365, 42, out left, out top, out width, out height);
                return;
            }

            SetBounds(590, 294 + (rowIndex * 44), 700, 34, out left, out top, out width, out height);
        }

        /// <summary>
        /// Converts raw layout coordinates to screen pixels. Raw positions are measured from a
        /// reference centre of (960, 540), multiplied by the scale percent over 100, and placed
        /// around the configured anchor. Width and height are at least 1.
        /// </summary>
        private void SetBounds(int rawLeft, int rawTop, int rawWidth, int rawHeight, out int left, out int top, out int width, out int height)
        {
            // The scale percent passes through Clamp with bounds 70 and 125, and the anchor with
            // the virtual screen size, before use.
            float scale = Clamp(_context.Config.PatrolLinkCad.CadDisplayScale, 70, 125) / 100f;
            int anchorX = Clamp(_context.Config.PatrolLinkCad.CadDisplayX, 0, VirtualScreenWidth);
            int anchorY = Clamp(_context.Config.PatrolLinkCad.CadDisplayY, 0, VirtualScreenHeight);

            // Example: with scale 80 and anchor X 960, raw left 1250 gives 960 + 290 * 0.8 = 1192,
            // and raw width 150 gives 120.
            left = (int)Math.Round(anchorX + ((rawLeft - 960f) * scale));
            top = (int)Math.Round(anchorY + ((rawTop - 540f) * scale));
            width = Math.Max(1, (int)Math.Round(rawWidth * scale));
            height = Math.Max(1, (int)Math.Round(rawHeight * scale));
        }

        /// <summary>
        /// Resets vehicle lookup state and the shared record context's vehicle, then returns the
        /// vehicle page to its Search tab.
        /// </summary>
        private void ClearVehicleLookup()
        {
            _manualPlateLookup = null;
            _manualVehicleLookupRecord = null;
            _activeVehicleLookupHit = null;
            _recordContext.ClearVehicle();
            _activeVehicleTab = "Search";
            _lastCadStatus = "Vehicle search cleared.";
        }

        /// <summary>
        /// Person counterpart of ClearVehicleLookup, which also calls ClearPedHeadshot.
        /// </summary>
        private void ClearPersonLookup()
        {
            _manualPersonLookup = null;
            _manualPedLookupRecord = null;
            _recordContext.ClearPerson();
            _activePersonTab = "Search";
            ClearPedHeadshot();
            _lastCadStatus = "Person search cleared.";
        }

        /// <summary>
        /// Maintains a most-recent-first list. It trims the value, removes every case-insensitive
        /// duplicate, inserts the value at the front and cuts the list to 12. Example: ["Alpha",
        /// "Beta"] plus " beta" becomes ["beta", "Alpha"]. A null list or blank value does nothing.
        /// </summary>
        private static void AddRecent(List<string> list, string value)
        {
            if (list == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            value = value.Trim();
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    list.RemoveAt(i);
                }
            }

            list.Insert(0, value);
            while (list.Count > 12)
            {
                list.RemoveAt(list.Count - 1);
            }
        }

        // CompuPro People tab is the current-shift/current-session roster.
        private List<string> BuildCurrentShiftPeople()
        {
            // Sources are merged with AddRecent, so each later source moves its names to the
            // front. The manual lookup ends first, then cached peds, identified people and
            // searches, capped at 12 with no duplicates.
            List<string> people = new List<string>();

            AddRecentRange(people, _recentPersonSearches);
            AddRecentRange(people, _recentIdentifiedPeople);

            // Failures while reading the cache are swallowed, so the roster still returns the
            // in-memory names.
            try
            {
                if (_context != null && _context.DataStore != null)
                {
                    List<CachedPedRecord> peds = _context.DataStore.GetRecentPedCache(12);
                    if (peds != null)
                    {
                        // Iterating backwards adds peds[0] last, which leaves it frontmost among
                        // the cached names.
                        for (int i = peds.Count - 1; i >= 0; i--)
                        {
                            CachedPedRecord ped = peds[i];
                            if (ped != null && !string.IsNullOrWhiteSpace(ped.FullName))
                            {
                                AddRecent(people, ped.FullName);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (_manualPedLookupRecord != null && !string.IsNullOrWhiteSpace(_manualPedLookupRecord.FullName))
                {
                    AddRecent(people, _manualPedLookupRecord.FullName);
                }
            }
            catch
            {
            }

            return people;
        }

        /// <summary>
        /// Returns the same list as the shift roster.
        /// </summary>
        private List<string> BuildRecentIdentifiedPeople()
        {
            return BuildCurrentShiftPeople();
        }

        /// <summary>
        /// Walks source backwards so source[0] ends at the front of target, preserving source's own
        /// order there.
        /// </summary>
        private void AddRecentRange(List<string> target, List<string> source)
        {
            if (target == null || source == null) return;
            for (int i = source.Count - 1; i >= 0; i--)
            {
                AddRecent(target, source[i]);
            }
        }

        /// <summary>
        /// Advances the configured palette to the next name in the fixed list, wrapping from the
        /// last entry to the first. An unrecognized current name leaves index at 0, so the next
        /// value is the second entry.
        /// </summary>
        private void CycleCadColorPalette()
        {
            string current = NormalizeCadPaletteName(_context.Config.PatrolLinkCad.CadColorPalette);
            string[] palettes = new string[]
            {
                "Classic Navy", "Grey", "Dark Grey", "Blue", "Dark Blue", "Light Blue",
                "Cyan", "Teal", "Green", "DGreen", "Olive", "Yellow", "Amber",
                "Orange", "Red", "Crimson", "Pink", "Purple", "Violet", "Brown", "Tan",
                "White", "Black", "High Contrast", "LSPD Blue", "Sheriff Tan", "State Police",
                "Federal Dark", "Ice Blue", "Midnight", "Slate"
            };

            int index = 0;
            for (int i = 0; i < palettes.Length; i++)
            {
                if (palettes[i].Equals(current, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }

            index++;
            if (index >= palettes.Length) index = 0;
            _context.Config.PatrolLinkCad.CadColorPalette = palettes[index];
        }

        /// <summary>
        /// Adds 10 and wraps anything above 70 to 20, e.g. 60 → 70 → 20 → 30.
        /// </summary>
        private void CycleCadBackgroundOpacity()
        {
            int value = _context.Config.PatrolLinkCad.CadBackgroundOpacity + 10;
            if (value > 70) value = 20;
            _context.Config.PatrolLinkCad.CadBackgroundOpacity = value;
        }

        /// <summary>
        /// Steps through fixed values: below 85 becomes 85, below 100 becomes 100, below 110
        /// becomes 110, below 120 becomes 120, and anything else becomes 90. From 100 the cycle
        /// runs 110, 120, 90, 100; 85 is reached only from a value under 85.
        /// </summary>
        private void CycleCadDisplayScale()
        {
            int scale = _context.Config.PatrolLinkCad.CadDisplayScale;
            if (scale < 85) scale = 85;
            else if (scale < 100) scale = 100;
            else if (scale < 110) scale = 110;
            else if (scale < 120) scale = 120;
            else scale = 90;
            _context.Config.PatrolLinkCad.CadDisplayScale = scale;
        }

        /// <summary>
        /// Changes only anchor and scale; palette, opacity and background settings keep their
        /// values.
        /// </summary>
        private void ResetCadDisplayPosition()
        {
            _context.Config.PatrolLinkCad.CadDisplayX = VirtualScreenWidth / 2;
            _context.Config.PatrolLinkCad.CadDisplayY = VirtualScreenHeight / 2;
            _context.Config.PatrolLinkCad.CadDisplayScale = 100;
            Rage.Game.DisplayNotification("~b~Patrol Suite~s~: CompuPro display reset.");
        }

        /// <summary>
        /// Starts an edit session for the field named in _keyboardInputField. The key state tables
        /// are cleared so keys held before the session start fresh. A maxLength of zero or less
        /// becomes 32, and the cursor starts after the prefilled text.
        /// </summary>
        private void BeginKeyboardInput(string field, string currentValue, int maxLength)
        {
            _keyboardInputActive = true;
            _keyboardInputField = field;
            _keyboardInputValue = currentValue ?? string.Empty;
            _keyboardInputMaxLength = maxLength <= 0 ? 32 : maxLength;
            _keyboardInputCursorIndex = _keyboardInputValue.Length;
            _textKeyStates.Clear();
            _textRepeatKeyStates.Clear();
            _textRepeatNextTimes.Clear();
        }

        /// <summary>
        /// Runs once per frame while input is active. Escape ends the session without applying.
        /// Return applies the value, ends the session and sets _enterWasDown.
        /// </summary>
        private void HandleKeyboardInputFrame()
        {
            ApplyCadMouseFrame();
            BlockTypingGameControls();
            ClampKeyboardCursor();

            if (WasTypingKeyPressed(Keys.Escape))
            {
                EndKeyboardInput();
                _lastCadStatus = "CompuPro input cancelled.";
                return;
            }

            if (WasTypingKeyPressed(Keys.Return))
            {
                ApplyKeyboardInputResult(_keyboardInputValue);
                EndKeyboardInput();
                _enterWasDown = true;
                return;
            }

            // Cursor keys are processed before the editing keys, so a move and a delete in the
            // same frame act on the moved cursor.
            if (WasTypingKeyRepeated(Keys.Left))
            {
                _keyboardInputCursorIndex = Math.Max(0, _keyboardInputCursorIndex - 1);
            }
            if (WasTypingKeyRepeated(Keys.Right))
            {
                _keyboardInputCursorIndex = Math.Min(_keyboardInputValue.Length, _keyboardInputCursorIndex + 1);
            }
            if (WasTypingKeyRepeated(Keys.Home))
            {
                _keyboardInputCursorIndex = 0;
            }
            if (WasTypingKeyRepeated(Keys.End))
            {
                _keyboardInputCursorIndex = _keyboardInputValue.Length;
            }

            // Backspace and Delete return early, so characters typed in the same frame are not
            // inserted.
            if (WasTypingKeyRepeated(Keys.Back))
            {
                DeleteKeyboardCharacterBeforeCursor();
                return;
            }

            if (WasTypingKeyRepeated(Keys.Delete))
            {
                DeleteKeyboardCharacterAtCursor();
                return;
            }

            string typedText = ReadTypedCharacters();
            if (!string.IsNullOrEmpty(typedText))
            {
                InsertKeyboardTextAtCursor(typedText);
            }
        }

        /// <summary>
        /// Repairs a null value or an out-of-range index; for example, cursor 7 on a 5-character
        /// value becomes 5.
        /// </summary>
        private void ClampKeyboardCursor()
        {
            if (_keyboardInputValue == null) _keyboardInputValue = string.Empty;
            if (_keyboardInputCursorIndex < 0) _keyboardInputCursorIndex = 0;
            if (_keyboardInputCursorIndex > _keyboardInputValue.Length) _keyboardInputCursorIndex = _keyboardInputValue.Length;
        }

        /// <summary>
        /// Inserts at the cursor and cuts the text to the remaining room. With a limit of 18 and 16
        /// characters entered, typing "abc" inserts "ab", and later input adds nothing.
        /// </summary>
        private void InsertKeyboardTextAtCursor(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            ClampKeyboardCursor();

            int room = Math.Max(0, _keyboardInputMaxLength - _keyboardInputValue.Length);
            if (room <= 0) return;
            if (text.Length > room) text = text.Substring(0, room);
            if (string.IsNullOrEmpty(text)) return;

            _keyboardInputValue = _keyboardInputValue.Insert(_keyboardInputCursorIndex, text);
            _keyboardInputCursorIndex += text.Length;
        }

        /// <summary>
        /// Example: "abc" with cursor 2 becomes "ac" with cursor 1. A cursor at 0 or an empty value
        /// does nothing.
        /// </summary>
        private void DeleteKeyboardCharacterBeforeCursor()
        {
            ClampKeyboardCursor();
            if (string.IsNullOrEmpty(_keyboardInputValue) || _keyboardInputCursorIndex <= 0) return;
            _keyboardInputValue = _keyboardInputValue.Remove(_keyboardInputCursorIndex - 1, 1);
            _keyboardInputCursorIndex--;
        }
    }
}
