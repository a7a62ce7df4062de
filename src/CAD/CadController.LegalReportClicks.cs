/*
 * Handles mouse clicks and wheel scrolling for the citation writer, the arrest report, the
 * selected-items popup, the court case list and the shift history list, and opens records linked
 * to citations, arrests, firearms and history entries. Each click handler builds rectangles with
 * SetBounds from fixed layout numbers, tests them in a set order with IsPointInside, and returns
 * true on the first hit after it changes controller state. The shared state is the active page and
 * tabs, the manual lookup text and records, the selection lists, the scroll offsets and
 * _lastCadStatus. Scroll offsets are clamped before they are used as list indexes. _courtCaseIndex
 * always means a position within the list of the court tab that is currently shown.
 */
using System;
using System.Collections.Generic;
using Rage;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Clears every detail text field as well as the open flag, so the next record shown in the
        /// window starts with no leftover text from the previous one.
        /// </summary>
        private void CloseLegalDetailWindow()
        {
            _legalDetailWindowOpen = false;
            _legalDetailTitle = string.Empty;
            _legalDetailSubtitle = string.Empty;
            _legalDetailFine = string.Empty;
            _legalDetailSentence = string.Empty;
            _legalDetailProbation = string.Empty;
            _legalDetailOutcome = string.Empty;
            _legalDetailNarrative = string.Empty;
            _legalDetailSource = string.Empty;
        }

        /// <summary>
        /// Returns false only when no mouse position is available. Every other click returns true,
        /// even one that misses both close controls, so the caller sees the click as handled while
        /// this window is open.
        /// </summary>
        private bool TryHandleLegalDetailWindowClick()
        {
            int mx, my;
            if (!TryGetWindowMousePosition(out mx, out my)) return false;
            int x, y, w, h;
            // Both rectangles close the window: this small square one and the wider 190 by 34 one
            // below.
            SetBounds(1270, 346, 30, 30, out x, out y, out w, out h);
            if (IsPointInside(mx, my, x, y, w, h)) { CloseLegalDetailWindow(); return true; }
            SetBounds(1098, 648, 190, 34, out x, out y, out w, out h);
            if (IsPointInside(mx, my, x, y, w, h)) { CloseLegalDetailWindow(); return true; }
            return true;
        }

        /// <summary>
        /// Scans up to 50 recent court cases and returns the first one that passes every filter
        /// that is not blank. Source and offense must match exactly, ignoring case. Subject and
        /// plate only need to appear somewhere inside the case's Subject text. A blank filter is
        /// skipped, so all four blank returns the first non-null case. Returns null when there is
        /// no context or data store, when nothing matches, or when any exception is thrown.
        /// </summary>
        private CourtCaseRecord FindMatchingCourtCase(string sourceType, string subject, string chargeOrOffense, string plate)
        {
            try
            {
                if (_context == null || _context.DataStore == null) return null;
                List<CourtCaseRecord> cases = _context.DataStore.GetRecentCourtCases(50);
                string wantedSource = SafeText(sourceType);
                string wantedSubject = SafeText(subject);
                string wantedOffense = SafeText(chargeOrOffense);
                string wantedPlate = SafeText(plate);
                for (int i = 0; i < cases.Count; i++)
                {
                    CourtCaseRecord entry = cases[i];
                    if (entry == null) continue;
                    if (!string.IsNullOrWhiteSpace(wantedSource) && !SafeText(entry.SourceType).Equals(wantedSource, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(wantedOffense) && !SafeText(entry.ChargeOrOffense).Equals(wantedOffense, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(wantedSubject) && SafeText(entry.Subject).IndexOf(wantedSubject, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The plate is searched in the Subject field, so a case with subject "Vehicle
                    // 12ABC345" passes the plate filter "12abc345".
                    if (!string.IsNullOrWhiteSpace(wantedPlate) && SafeText(entry.Subject).IndexOf(wantedPlate, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    return entry;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A resolved case shows its outcome, or "Resolved" when the outcome is empty. A pending
        /// case shows its court date converted from UTC to local time in month/day/year form.
        /// </summary>
        private string FormatCourtOutcome(CourtCaseRecord court)
        {
            if (court == null) return "Court: No linked court case";
            return court.Resolved ? ("Court: " + FirstNonEmpty(court.Outcome, "Resolved")) : ("Court: Pending until " + court.CourtDateUtc.ToLocalTime().ToString("MM/dd/yyyy"));
        }

        /// <summary>
        /// Does a linear, case-insensitive name search over the flattened offense catalog. When
        /// names repeat, the first one wins. A blank name returns null without loading the catalog,
        /// and any exception also gives null.
        /// </summary>
        private OffenseDefinition FindOffenseDefinitionByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                List<OffenseDefinition> all = GetFlatOffenses();
                for (int i = 0; i < all.Count; i++)
                {
                    OffenseDefinition entry = all[i];
                    if (entry != null && SafeText(entry.Name).Equals(SafeText(name), StringComparison.OrdinalIgnoreCase)) return entry;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the same search rules as the offense lookup, applied to the flattened charge
        /// catalog.
        /// </summary>
        private ChargeDefinition FindChargeDefinitionByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                List<ChargeDefinition> all = GetFlatCharges();
                for (int i = 0; i < all.Count; i++)
                {
                    ChargeDefinition entry = all[i];
                    if (entry != null && SafeText(entry.Name).Equals(SafeText(name), StringComparison.OrdinalIgnoreCase)) return entry;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Loads the citation's person and plate into the manual lookups when they are neither
        /// blank nor unknown text, then jumps to the court case that seems linked. The lookup text
        /// is stored even when resolving it finds no record. Only a resolved record is pushed into
        /// _recordContext.
        /// </summary>
        private void OpenCitationRecord(CitationRecord record)
        {
            if (record == null)
            {
                _lastCadStatus = "Citation record unavailable.";
                return;
            }
            if (!string.IsNullOrWhiteSpace(record.PersonName) && !IsUnknownText(record.PersonName))
            {
                _manualPersonLookup = record.PersonName;
                _manualPedLookupRecord = ResolveManualPersonLookup(record.PersonName);
                if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            }
            if (!string.IsNullOrWhiteSpace(record.Plate) && !IsUnknownText(record.Plate))
            {
                _manualPlateLookup = record.Plate;
                // The previous vehicle hit is dropped before the plate is resolved. Every plate
                // open in this file uses this same order.
                _activeVehicleLookupHit = null;
                _manualVehicleLookupRecord = ResolveManualPlateLookup(record.Plate);
                if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
            }
            // The status text reports the court context as opened even when no case matched. In
            // that case the Pending tab stays selected and _courtCaseIndex keeps its old value.
            OpenLikelyCourtCase("Citation", record.PersonName, record.Offense, record.Plate);
            _lastCadStatus = "Opened citation-linked court context: " + SafeText(record.Offense) + ".";
        }

        /// <summary>
        /// Arrest records carry no plate, so null is passed and the plate filter is skipped.
        /// </summary>
        private void OpenArrestRecord(ArrestReportRecord record)
        {
            if (record == null)
            {
                _lastCadStatus = "Arrest report unavailable.";
                return;
            }
            if (!string.IsNullOrWhiteSpace(record.PersonName) && !IsUnknownText(record.PersonName))
            {
                _manualPersonLookup = record.PersonName;
                _manualPedLookupRecord = ResolveManualPersonLookup(record.PersonName);
                if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            }
            OpenLikelyCourtCase("Arrest", record.PersonName, record.Charge, null);
            _lastCadStatus = "Opened arrest-linked court context: " + SafeText(record.Charge) + ".";
        }

        /// <summary>
        /// Switches to the Court Cases page on the Pending tab first, then applies the same filters
        /// as FindMatchingCourtCase to the raw arguments. If the data store cannot be reached, the
        /// exception is caught and the page is left on Pending.
        /// </summary>
        private void OpenLikelyCourtCase(string sourceType, string subject, string chargeOrOffense, string plate)
        {
            _activePage = "Court Cases";
            _activeCourtTab = "Pending";
            try
            {
                List<CourtCaseRecord> cases = _context.DataStore.GetRecentCourtCases(50);
                for (int i = 0; i < cases.Count; i++)
                {
                    CourtCaseRecord entry = cases[i];
                    if (entry == null) continue;
                    if (!string.IsNullOrWhiteSpace(sourceType) && !SafeText(entry.SourceType).Equals(sourceType, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(chargeOrOffense) && !SafeText(entry.ChargeOrOffense).Equals(chargeOrOffense, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(subject) && SafeText(entry.Subject).IndexOf(subject, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!string.IsNullOrWhiteSpace(plate) && SafeText(entry.Subject).IndexOf(plate, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // This index is the position among the cases listed on the matching case's tab.
                    int position = 0;
                    // Counts only earlier non-null cases with the same Resolved state, which gives
                    // the row position within that case's tab. For example, with cases [pending,
                    // resolved, pending, resolved match], one resolved case comes before the
                    // match, so the index is 1 on the Resolved tab.
                    for (int j = 0; j < i; j++) if (cases[j] != null && cases[j].Resolved == entry.Resolved) position++;
                    _courtCaseIndex = position;
                    _activeCourtTab = entry.Resolved ? "Resolved" : "Pending";
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Two subjects are the same when, after trimming and collapsing spaces, they match
        /// ignoring case. For example, "  A   B " and "a b" match. A blank value on either side
        /// gives false, so two blank names never count as the same subject.
        /// </summary>
        private static bool IsSameSubject(string selected, string candidate)
        {
            string left = NormalizeSubjectName(selected);
            string right = NormalizeSubjectName(candidate);
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Repeats the replace because one pass over three spaces leaves two. "a   b" becomes "a
        /// b" and then "a b". Only spaces are collapsed, not tabs.
        /// </summary>
        private static string NormalizeSubjectName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Trim();
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            return value;
        }

        private void OpenFirearmOwnerLookup()
        {
            // Needs a registered owner that is neither blank nor unknown. Otherwise only the
            // status text changes and the page stays as it is.
            CompuProFirearmRecord record = GetFirearmLookupRecord();
            if (record == null || string.IsNullOrWhiteSpace(record.RegisteredOwner) || IsUnknownText(record.RegisteredOwner))
            {
                _lastCadStatus = "No searchable firearm owner was available.";
                return;
            }

            _manualPersonLookup = record.RegisteredOwner;
            _manualPedLookupRecord = ResolveManualPersonLookup(record.RegisteredOwner);
            if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            _activePage = "Ped Lookup";
            _activePersonTab = "Profile";
            // The owner is added to the recent person searches whether or not a ped record was
            // resolved.
            AddRecent(_recentPersonSearches, record.RegisteredOwner);
            _lastCadStatus = "Firearm owner opened in Person Search.";
        }

        /// <summary>
        /// Opens the vehicle the firearm was found in, using the same plate lookup order as the
        /// other plate opens, and records the plate in the recent vehicle searches.
        /// </summary>
        private void OpenFirearmVehicleLookup()
        {
            CompuProFirearmRecord record = GetFirearmLookupRecord();
            if (record == null || string.IsNullOrWhiteSpace(record.FoundInVehiclePlate) || IsUnknownText(record.FoundInVehiclePlate))
            {
                _lastCadStatus = "No vehicle plate was linked to this firearm.";
                return;
            }
            _manualPlateLookup = record.FoundInVehiclePlate;
            _activeVehicleLookupHit = null;
            _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
            if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
            _activePage = "Vehicle Lookup";
            _activeVehicleTab = "Vehicle";
            AddRecent(_recentVehicleSearches, _manualPlateLookup);
            _lastCadStatus = "Firearm-linked vehicle opened.";
        }

        /// <summary>
        /// The flag true selects citation mode in the shared report click handler.
        /// </summary>
        private bool TryHandleCitationClick(int mouseX, int mouseY)
        {
            return TryHandleLegalReportClick(mouseX, mouseY, true);
        }

        /// <summary>
        /// The flag false selects arrest mode in the shared report click handler.
        /// </summary>
        private bool TryHandleArrestReportClick(int mouseX, int mouseY)
        {
            return TryHandleLegalReportClick(mouseX, mouseY, false);
        }

        /// <summary>
        /// Tests controls in this order: search box, category rows, item rows, selected-items
        /// panel, notes button, middle button and submit button. The first hit wins. The item rows
        /// show search results when search text is present and the open category's items otherwise.
        /// Returns false only when no control on the page was hit.
        /// </summary>
        private bool TryHandleLegalReportClick(int mouseX, int mouseY, bool citation)
        {
            EnsureLegalCatalogsLoaded(false);
            int x, y, w, h;
            IList<string> categories = citation ? GetCitationCategoryNames() : GetArrestCategoryNames();
            int selectedCategory = citation ? _citationOpenCategoryIndex : _arrestOpenCategoryIndex;
            // Clamping before the scroll values are read keeps the row indexes computed below
            // within the current list sizes.
            ClampReportScrolls(citation);
            int visibleStart = citation ? _citationCategoryScroll : _arrestCategoryScroll;
            int itemScroll = citation ? _citationItemScroll : _arrestItemScroll;
            string search = citation ? _citationReportSearch : _arrestReportSearch;
            bool hasSearch = !string.IsNullOrWhiteSpace(search);

            SetBounds(868, 424, 390, 30, out x, out y, out w, out h);
            if (IsPointInside(mouseX, mouseY, x, y, w, h))
            {
                // Opens keyboard input under a mode key chosen by report type, seeded with the
                // current search text.
                BeginKeyboardInput(citation ? "CitationReportSearch" : "ArrestReportSearch", search ?? string.Empty, 48);
                _lastCadStatus = citation ? "Citation offense search opened." : "Arrest charge search opened.";
                return true;
            }

            // If ReportVisibleRows were 5, with 12 categories and a start of 9, this gives min(5,
            // 3) = 3 clickable rows. A start past the end gives 0.
            int visibleCount = Math.Max(0, Math.Min(ReportVisibleRows, categories.Count - visibleStart));
            for (int row = 0; row < visibleCount; row++)
            {
                int actualIndex = visibleStart + row;
                // Category rows begin at 460 and sit 34 apart. Each is 30 high, which leaves a
                // 4-unit gap where no row is hit.
                SetBounds(588, 460 + row * 34, 258, 30, out x, out y, out w, out h);
                if (!IsPointInside(mouseX, mouseY, x, y, w, h)) continue;
                if (citation)
                {
                    // Clicking the open category closes it by setting -1. The item scroll and the
                    // search text are reset so the item list starts at the top of the newly chosen
                    // category.
                    _citationOpenCategoryIndex = (_citationOpenCategoryIndex == actualIndex) ? -1 : actualIndex;
                    _citationItemScroll = 0;
                    _citationReportSearch = string.Empty;
                }
                else
                {
                    _arrestOpenCategoryIndex = (_arrestOpenCategoryIndex == actualIndex) ? -1 : actualIndex;
                    _arrestItemScroll = 0;
                    _arrestReportSearch = string.Empty;
                }
                _lastCadStatus = (citation ? "Citation" : "Arrest") + " category selected.";
                return true;
            }

            // Search results take priority over the open category and use the same item column
            // rectangles.
            if (hasSearch)
            {
                if (citation)
                {
                    List<OffenseDefinition> results = GetCitationSearchResults(search);
                    int searchCount = Math.Max(0, Math.Min(ReportVisibleRows, results.Count - itemScroll));
                    for (int row = 0; row < searchCount; row++)
                    {
                        int actualIndex = itemScroll + row;
                        SetBounds(868, 460 + row * 34, 390, 30, out x, out y, out w, out h);
                        if (IsPointInside(mouseX, mouseY, x, y, w, h))
                        {
                            // Add does not check for duplicates, so clicking an offense twice
                            // selects it twice. RemoveOneReportSelection later removes one copy
                            // per click.
                            _citationSelectedOffenses.Add(results[actualIndex]);
                            _lastCadStatus = "Added offense: " + results[actualIndex].Name;
                            return true;
                        }
                    }
                }
                else
                {
                    List<ChargeDefinition> results = GetArrestSearchResults(search);
                    int searchCount = Math.Max(0, Math.Min(ReportVisibleRows, results.Count - itemScroll));
                    for (int row = 0; row < searchCount; row++)
                    {
                        int actualIndex = itemScroll + row;
                        SetBounds(868, 460 + row * 34, 390, 30, out x, out y, out w, out h);
                        if (IsPointInside(mouseX, mouseY, x, y, w, h))
                        {
                            _arrestSelectedCharges.Add(results[actualIndex]);
                            _lastCadStatus = "Added charge: " + results[actualIndex].Name;
                            return true;
                        }
                    }
                }
            }
            else if (selectedCategory >= 0)
            {
                if (citation)
                {
                    List<OffenseDefinition> offenses = GetCitationOffensesForCategory(selectedCategory);
                    int count = Math.Max(0, Math.Min(ReportVisibleRows, offenses.Count - itemScroll));
                    for (int row = 0; row < count; row++)
                    {
                        int actualIndex = itemScroll + row;
                        SetBounds(868, 460 + row * 34, 390, 30, out x, out y, out w, out h);
                        if (IsPointInside(mouseX, mouseY, x, y, w, h))
                        {
                            _citationSelectedOffenses.Add(offenses[actualIndex]);
                            _lastCadStatus = "Added offense: " + offenses[actualIndex].Name;
                            return true;
                        }
                    }
                }
                else
                {
                    List<ChargeDefinition> charges = GetArrestChargesForCategory(selectedCategory);
                    int count = Math.Max(0, Math.Min(ReportVisibleRows, charges.Count - itemScroll));
                    for (int row = 0; row < count; row++)
                    {
                        int actualIndex = itemScroll + row;
                        SetBounds(868, 460 + row * 34, 390, 30, out x, out y, out w, out h);
                        if (IsPointInside(mouseX, mouseY, x, y, w, h))
                        {
                            _arrestSelectedCharges.Add(charges[actualIndex]);
                            _lastCadStatus = "Added charge: " + charges[actualIndex].Name;
                            return true;
                        }
                    }
                }
            }

            // The selected-items panel opens the popup only when something is selected. An empty
            // list still consumes the click and sets a status message.
            SetBounds(588, 674, 720, 92, out x, out y, out w, out h);
            if (IsPointInside(mouseX, mouseY, x, y, w, h))
            {
                if ((citation && _citationSelectedOffenses.Count > 0) || (!citation && _arrestSelectedCharges.Count > 0))
                {
                    _reportSelectedWindowOpen = true;
                    ClampReportSelectedScroll(citation);
                    _lastCadStatus = citation ? "Selected offenses opened." : "Selected charges opened.";
                    return true;
                }
                _lastCadStatus = citation ? "No selected offenses to manage." : "No selected charges to manage.";
                return true;
            }

            SetBounds(588, 822, 168, 34, out x, out y, out w, out h);
            if (IsPointInside(mouseX, mouseY, x, y, w, h))
            {
                // Notes get a larger input limit (600) than the search box (48).
                if (citation) BeginKeyboardInput("CitationNotes", _citationNotes, 600);
                else BeginKeyboardInput("ArrestNotes", _arrestNotes, 600);
                return true;
            }

            SetBounds(770, 822, 170, 34, out x, out y, out w, out h);
            if (IsPointInside(mouseX, mouseY, x, y, w, h))
            {
                // The middle button does different things by mode: it attaches evidence for a
                // citation and clears all charges for an arrest.
                if (citation) AttachLatestRoadWatchEvidenceToCitation();
                else
                {
                    _arrestSelectedCharges.Clear();
                    _lastCadStatus = "Report selections cleared.";
                }
                return true;
            }

            SetBounds(958, 822, 226, 34, out x, out y, out w, out h);
            if (IsPointInside(mouseX, mouseY, x, y, w, h))
            {
                if (citation) SubmitCitation();
                else SubmitArrestReport();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the scroll to the top so the popup opens at its first row next time.
        /// </summary>
        private void CloseReportSelectedWindow()
        {
            _reportSelectedWindowOpen = false;
            _reportSelectedScroll = 0;
            _lastCadStatus = "Selected report items closed.";
        }

        /// <summary>
        /// The mode comes from the active page. Any page other than "Citation Writer" is treated as
        /// arrest mode.
        /// </summary>
        private bool IsReportSelectedWindowCitationMode()
        {
            return _activePage == "Citation Writer";
        }

        /// <summary>
        /// Rebuilds the full entry list on every call just to count it.
        /// </summary>
        private int GetReportSelectionGroupCount(bool citation)
        {
            return BuildReportSelectionEntries(citation).Count;
        }

        private void ClampReportSelectedScroll(bool citation)
        {
            // Eight rows fit in the popup. With 11 entries the maximum scroll is 3, and with 8 or
            // fewer it is 0.
            int maxScroll = Math.Max(0, GetReportSelectionGroupCount(citation) - 8);
            if (_reportSelectedScroll < 0) _reportSelectedScroll = 0;
            if (_reportSelectedScroll > maxScroll) _reportSelectedScroll = maxScroll;
        }

        private void ScrollReportSelectedWindow(int direction)
        {
            bool citation = IsReportSelectedWindowCitationMode();
            _reportSelectedScroll += direction;
            ClampReportSelectedScroll(citation);
        }

        /// <summary>
        /// Wheel up gives -1, which scrolls toward the top. A failure to read the wheel counts as
        /// no movement.
        /// </summary>
        private void TryHandleReportSelectedWindowWheel()
        {
            int wheelDelta = 0;
            try { wheelDelta = Game.GetMouseWheelDelta(); }
            catch { wheelDelta = 0; }
            if (wheelDelta == 0) return;
            ScrollReportSelectedWindow(wheelDelta > 0 ? -1 : 1);
        }

        /// <summary>
        /// Tests the close square, the close button, clear-all and then the entry rows. Clear-all
        /// empties only the list for the current mode.
        /// </summary>
        private bool TryHandleReportSelectedWindowClick()
        {
            int mx, my;
            if (!TryGetWindowMousePosition(out mx, out my)) return false;
            bool citationMode = IsReportSelectedWindowCitationMode();
            int x, y, w, h;

            SetBounds(1384, 304, 30, 30, out x, out y, out w, out h);
            if (IsPointInside(mx, my, x, y, w, h))
            {
                CloseReportSelectedWindow();
                return true;
            }

            SetBounds(972, 776, 178, 34, out x, out y, out w, out h);
            if (IsPointInside(mx, my, x, y, w, h))
            {
                CloseReportSelectedWindow();
                return true;
            }

            SetBounds(1167, 776, 220, 34, out x, out y, out w, out h);
            if (IsPointInside(mx, my, x, y, w, h))
            {
                if (citationMode)
                {
                    _citationSelectedOffenses.Clear();
                    _lastCadStatus = "All selected offenses cleared.";
                }
                else
                {
                    _arrestSelectedCharges.Clear();
                    _lastCadStatus = "All selected charges cleared.";
                }
                CloseReportSelectedWindow();
                return true;
            }

            List<ReportSelectionEntry> entries = BuildReportSelectionEntries(citationMode);
            // Clamping before the slice is taken keeps groupIndex below entries.Count. When there
            // are no entries, the scroll is 0 and no rows are tested.
            ClampReportSelectedScroll(citationMode);
            int visibleCount = Math.Min(8, entries.Count - _reportSelectedScroll);
            for (int i = 0; i < visibleCount; i++)
            {
                int groupIndex = _reportSelectedScroll + i;
                // Rows are 42 units apart, starting at 376, and each one is 36 high.
                SetBounds(748, 376 + (i * 42), 654, 36, out x, out y, out w, out h);
                if (!IsPointInside(mx, my, x, y, w, h)) continue;
                // Removes a single item with this row's key. The scroll is then clamped again
                // because the row count may drop, and the popup closes once nothing is left.
                RemoveOneReportSelection(citationMode, entries[groupIndex].Key);
                ClampReportSelectedScroll(citationMode);
                if (GetReportSelectionGroupCount(citationMode) <= 0) CloseReportSelectedWindow();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks from the end, so the most recently added copy with a matching key is removed
        /// first, and stops after one removal. Keys are compared ignoring case, and null entries
        /// are skipped. If no key matches, nothing changes, not even the status text.
        /// </summary>
        private void RemoveOneReportSelection(bool citation, string key)
        {
            if (citation)
            {
                for (int i = _citationSelectedOffenses.Count - 1; i >= 0; i--)
                {
                    OffenseDefinition entry = _citationSelectedOffenses[i];
                    if (entry == null) continue;
                    if (!string.Equals(BuildReportSelectionKey(entry), key, StringComparison.OrdinalIgnoreCase)) continue;
                    _citationSelectedOffenses.RemoveAt(i);
                    _lastCadStatus = "Removed offense: " + entry.Name;
                    return;
                }
            }
            else
            {
                for (int i = _arrestSelectedCharges.Count - 1; i >= 0; i--)
                {
                    ChargeDefinition entry = _arrestSelectedCharges[i];
                    if (entry == null) continue;
                    if (!string.Equals(BuildReportSelectionKey(entry), key, StringComparison.OrdinalIgnoreCase)) continue;
                    _arrestSelectedCharges.RemoveAt(i);
                    _lastCadStatus = "Removed charge: " + entry.Name;
                    return;
                }
            }
        }

        /// <summary>
        /// Applies only on the citation or arrest page while no keyboard input is active. The
        /// 170-high areas span the category column and the item column. Returns true once a scroll
        /// step is applied, even when clamping leaves the value unchanged.
        /// </summary>
        private bool TryHandleLegalReportWheel()
        {
            if (_keyboardInputActive) return false;
            bool citation = _activePage == "Citation Writer";
            bool arrest = _activePage == "Arrest Report";
            if (!citation && !arrest) return false;

            int wheelDelta = 0;
            try { wheelDelta = Game.GetMouseWheelDelta(); }
            catch { wheelDelta = 0; }
            if (wheelDelta == 0) return false;

            int mx, my;
            if (!TryGetWindowMousePosition(out mx, out my)) return false;

            int x, y, w, h;
            SetBounds(588, 460, 258, 170, out x, out y, out w, out h);
            bool overCategories = IsPointInside(mx, my, x, y, w, h);
            SetBounds(868, 460, 390, 170, out x, out y, out w, out h);
            bool overItems = IsPointInside(mx, my, x, y, w, h);
            if (!overCategories && !overItems) return false;

            // A positive wheel delta moves up one row. A wheel over the items column scrolls the
            // items, and elsewhere it scrolls the categories.
            int scrollDelta = wheelDelta > 0 ? -1 : 1;
            if (citation)
            {
                if (overItems) _citationItemScroll += scrollDelta; else _citationCategoryScroll += scrollDelta;
                ClampReportScrolls(true);
            }
            else
            {
                if (overItems) _arrestItemScroll += scrollDelta; else _arrestCategoryScroll += scrollDelta;
                ClampReportScrolls(false);
            }
            return true;
        }

        /// <summary>
        /// The category scroll is limited to the category count minus ReportVisibleRows. The item
        /// scroll is limited by the search result count when search text is present, forced to 0
        /// when no category is open, and otherwise limited by the open category's item count. An
        /// exception leaves all values as they were.
        /// </summary>
        private void ClampReportScrolls(bool citation)
        {
            try
            {
                IList<string> categories = citation ? GetCitationCategoryNames() : GetArrestCategoryNames();
                int categoryMax = Math.Max(0, categories.Count - ReportVisibleRows);
                if (citation)
                {
                    _citationCategoryScroll = Clamp(_citationCategoryScroll, 0, categoryMax);
                    if (!string.IsNullOrWhiteSpace(_citationReportSearch)) _citationItemScroll = Clamp(_citationItemScroll, 0, Math.Max(0, GetCitationSearchResults(_citationReportSearch).Count - ReportVisibleRows));
                    else if (_citationOpenCategoryIndex < 0) _citationItemScroll = 0;
                    else _citationItemScroll = Clamp(_citationItemScroll, 0, Math.Max(0, GetCitationOffensesForCategory(_citationOpenCategoryIndex).Count - ReportVisibleRows));
                }
                else
                {
                    _arrestCategoryScroll = Clamp(_arrestCategoryScroll, 0, categoryMax);
                    if (!string.IsNullOrWhiteSpace(_arrestReportSearch)) _arrestItemScroll = Clamp(_arrestItemScroll, 0, Math.Max(0, GetArrestSearchResults(_arrestReportSearch).Count - ReportVisibleRows));
                    else if (_arrestOpenCategoryIndex < 0) _arrestItemScroll = 0;
                    else _arrestItemScroll = Clamp(_arrestItemScroll, 0, Math.Max(0, GetArrestChargesForCategory(_arrestOpenCategoryIndex).Count - ReportVisibleRows));
                }
            }
            catch { }
        }

        /// <summary>
        /// A blank tab is treated as Pending. A tab that is neither Pending nor Resolved lets every
        /// non-null case through. Filtering stops once maxCount cases are collected from the 50
        /// recent ones.
        /// </summary>
        private List<CourtCaseRecord> GetCourtCasesForActiveTab(int maxCount)
        {
            List<CourtCaseRecord> records = _context != null && _context.DataStore != null ? _context.DataStore.GetRecentCourtCases(50) : new List<CourtCaseRecord>();
            List<CourtCaseRecord> filtered = new List<CourtCaseRecord>();
            string tab = FirstNonEmpty(_activeCourtTab, "Pending");
            for (int i = 0; i < records.Count && filtered.Count < maxCount; i++)
            {
                CourtCaseRecord entry = records[i];
                if (entry == null) continue;
                if (tab.Equals("Pending", StringComparison.OrdinalIgnoreCase) && entry.Resolved) continue;
                if (tab.Equals("Resolved", StringComparison.OrdinalIgnoreCase) && !entry.Resolved) continue;
                filtered.Add(entry);
            }
            return filtered;
        }

        /// <summary>
        /// Matches categories by substring, ignoring case. A blank tab means All, and an
        /// unrecognised tab matches nothing. For example, a category of "Court Report" appears
        /// under both Reports and Court.
        /// </summary>
        private List<ShiftHistoryEntry> GetShiftHistoryForActiveTab(int maxCount)
        {
            List<ShiftHistoryEntry> records = _context != null && _context.DataStore != null ? _context.DataStore.GetRecentShiftHistory(50) : new List<ShiftHistoryEntry>();
            List<ShiftHistoryEntry> filtered = new List<ShiftHistoryEntry>();
            string tab = FirstNonEmpty(_activeShiftHistoryTab, "All");

            for (int i = 0; i < records.Count && filtered.Count < maxCount; i++)
            {
                ShiftHistoryEntry entry = records[i];
                if (entry == null) continue;
                string category = SafeText(entry.Category);
                bool match =
                    tab.Equals("All", StringComparison.OrdinalIgnoreCase) ||
                    (tab.Equals("Searches", StringComparison.OrdinalIgnoreCase) && (category.IndexOf("Vehicle", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Person", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Firearm", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("ALPR", StringComparison.OrdinalIgnoreCase) >= 0)) ||
                    (tab.Equals("Reports", StringComparison.OrdinalIgnoreCase) && (category.IndexOf("Citation", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Arrest", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Impound", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Report", StringComparison.OrdinalIgnoreCase) >= 0)) ||
                    (tab.Equals("Court", StringComparison.OrdinalIgnoreCase) && (category.IndexOf("Court", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Case", StringComparison.OrdinalIgnoreCase) >= 0));

                if (match) filtered.Add(entry);
            }

            return filtered;
        }

        /// <summary>
        /// Rows are placed at 0.225 plus 0.045 per position through IsInsideMainRow, for up to 10
        /// cases on the active tab. An unresolved case whose court date has passed is resolved on
        /// click. An unresolved case still in the future only shows its local date.
        /// </summary>
        private bool TryHandleCourtClick(int mouseX, int mouseY)
        {
            List<CourtCaseRecord> entries = GetCourtCasesForActiveTab(10);
            for (int position = 0; position < entries.Count; position++)
            {
                if (!IsInsideMainRow(mouseX, mouseY, 0.225f + (position * 0.045f))) continue;
                CourtCaseRecord selected = entries[position];
                if (selected == null) return true;
                // This is the row position within the current tab's filtered list, the same
                // meaning OpenLikelyCourtCase gives the index.
                _courtCaseIndex = position;
                if (!selected.Resolved && selected.CourtDateUtc <= DateTime.UtcNow)
                {
                    // The status text reports the outcome as revealed no matter what
                    // ResolveCourtCase does.
                    _context.DataStore.ResolveCourtCase(selected.Id);
                    _lastCadStatus = "Court outcome revealed for " + selected.Subject + ".";
                    return true;
                }
                if (!selected.Resolved)
                {
                    _lastCadStatus = "Court case pending until " + selected.CourtDateUtc.ToLocalTime().ToString("MM/dd/yyyy") + ".";
                    return true;
                }
                _lastCadStatus = "Resolved court case opened: " + selected.Subject + ".";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false without a data store. Up to 10 rows start at 322 and sit 42 apart, each 38
        /// high.
        /// </summary>
        private bool TryHandleShiftHistoryClick(int mouseX, int mouseY)
        {
            if (_context == null || _context.DataStore == null)
            {
                return false;
            }

            List<ShiftHistoryEntry> entries = GetShiftHistoryForActiveTab(10);
            for (int index = 0; index < entries.Count && index < 10; index++)
            {
                int x, y, w, h;
                SetBounds(588, 322 + (index * 42), 670, 38, out x, out y, out w, out h);
                if (!IsPointInside(mouseX, mouseY, x, y, w, h)) continue;
                OpenShiftHistoryEntry(entries[index]);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the first available target in priority order. A linked case comes first for
        /// citation, arrest, court or case categories, then the plate, the person, the firearm
        /// serial and any other case ID. If none is present, only the title is reported. For
        /// example, an "Arrest" entry with a CaseId and a PersonName opens Court Cases and does not
        /// load the person. Opening a case only switches the page; the tab and index stay as they
        /// were.
        /// </summary>
        private void OpenShiftHistoryEntry(ShiftHistoryEntry entry)
        {
            if (entry == null)
            {
                _lastCadStatus = "Shift history entry was unavailable.";
                return;
            }

            if (ShouldOpenCaseBeforeRecord(entry) && !string.IsNullOrWhiteSpace(entry.CaseId))
            {
                _activePage = "Court Cases";
                _lastCadStatus = "Shift history opened linked court/case record: " + entry.CaseId + ".";
                return;
            }

            if (!string.IsNullOrWhiteSpace(entry.Plate))
            {
                _manualPlateLookup = entry.Plate;
                _activeVehicleLookupHit = null;
                _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
                _activePage = "Vehicle Lookup";
                _activeVehicleTab = "Vehicle";
                _lastCadStatus = "Shift history opened vehicle record: " + entry.Plate + ".";
                return;
            }

            if (!string.IsNullOrWhiteSpace(entry.PersonName))
            {
                _manualPersonLookup = entry.PersonName;
                _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
                if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
                _activePage = "Ped Lookup";
                _activePersonTab = "Profile";
                _lastCadStatus = "Shift history opened person record: " + entry.PersonName + ".";
                return;
            }

            if (!string.IsNullOrWhiteSpace(entry.FirearmSerial))
            {
                _manualFirearmLookup = entry.FirearmSerial;
                _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
                if (_manualFirearmLookupRecord != null) _recordContext.SetFirearm(_manualFirearmLookupRecord);
                _activePage = "Firearm Search";
                _activeFirearmTab = "Weapon";
                _lastCadStatus = "Shift history opened firearm record: " + entry.FirearmSerial + ".";
                return;
            }

            if (!string.IsNullOrWhiteSpace(entry.CaseId))
            {
                _activePage = "Court Cases";
                _lastCadStatus = "Shift history opened related case " + entry.CaseId + ".";
                return;
            }

            _lastCadStatus = "Shift history note selected: " + entry.Title + ".";
        }

        /// <summary>
        /// Checks the category for substrings, ignoring case. A null entry or a blank category
        /// gives false.
        /// </summary>
        private static bool ShouldOpenCaseBeforeRecord(ShiftHistoryEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Category)) return false;
            string category = entry.Category;
            return category.IndexOf("Citation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   category.IndexOf("Arrest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   category.IndexOf("Court", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   category.IndexOf("Case", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
