/*
 * Builds the row lists for each pause-mode computer tab, draws the ped detail panel, the recent
 * legal history preview and the modal legal-detail and keyboard-input cards, and turns keyboard
 * and mouse input into tab, selection and row actions. GetPauseComputerRows chooses the tab from
 * the clamped _pauseComputerTabIndex and assembles header, info and action rows, and the
 * Add*PauseRows helpers append their sections to the same list. HandlePauseComputerShellInput
 * compares each key's current state with its stored *WasDown field so that only new presses act.
 * It then rebuilds rows after a tab change and passes them to the movement, click and execute
 * methods, which share the selection in _pauseComputerRowIndex. The drawing helpers take y by
 * reference and advance it by fixed pixel steps, so each caller stacks its lines in the order it
 * calls them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rage;
using RAGENativeUI.Elements;
using PatrolSuite;
using PatrolSuite.Core;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;
using PatrolSuite.Data;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Appends the identity section for the current ped lookup to rows, and a null list returns
        /// with nothing added. An exception from GetPedLookupRecord is caught and treated the same
        /// as no record, so either case adds a single prompt row instead of the seven identity
        /// rows.
        /// </summary>
        private void AddPausePedIdentityRows(List<PauseComputerRow> rows)
        {
            if (rows == null)
            {
                return;
            }

            CompuProPedRecord ped = null;
            try
            {
                ped = GetPedLookupRecord();
            }
            catch
            {
                ped = null;
            }

            if (ped == null)
            {
                rows.Add(PauseInfo("Name", "No person selected", "Search or identify a subject first."));
                return;
            }

            // Each field goes through SafePauseValue with its own fallback text, and combined
            // fields such as DOB / Gender join two such values with " / ".
            rows.Add(PauseInfo("Name", SafePauseValue(ped.FullName, "No person selected"), "Provider: " + SafePauseValue(ped.ProviderName, "Unknown")));
            rows.Add(PauseInfo("DOB / Gender", SafePauseValue(ped.DateOfBirth, "Unknown") + " / " + SafePauseValue(ped.Gender, "Unknown"), "Identity details"));
            rows.Add(PauseInfo("Address", SafePauseValue(ped.Address, "Unknown"), "Registered address"));
            rows.Add(PauseInfo("License", SafePauseValue(ped.LicenseStatus, "Unknown"), SafePauseValue(ped.LicenseExpiration, "No expiration")));
            rows.Add(PauseInfo("Warrant", SafePauseValue(ped.WarrantStatus, "Unknown"), "Wanted / warrant status"));
            rows.Add(PauseInfo("Alcohol / Drugs", SafePauseValue(ped.AlcoholStatus, "Unknown") + " / " + SafePauseValue(ped.DrugStatus, "Unknown"), "Impairment indicators"));
            rows.Add(PauseInfo("Notes", SafePauseValue(ped.Notes, "No notes"), "Provider notes"));
        }

        /// <summary>
        /// Draws the ped detail lines into the right-hand panel and then the compact prior preview
        /// beneath them, with y carried through every call so each line lands below the last. A
        /// failing or empty lookup draws one prompt line and skips the preview entirely.
        /// </summary>
        private void DrawPausePedRecordDetailsPanel(ref int y)
        {
            CompuProPedRecord ped = null;
            try
            {
                ped = GetPedLookupRecord();
            }
            catch
            {
                ped = null;
            }

            if (ped == null)
            {
                DrawPauseDetailLine("Person", "No person selected", "Search or ID a subject first.", ref y);
                return;
            }

            DrawPauseDetailLine("Name", SafePauseValue(ped.FullName, "Unknown"), "Provider: " + SafePauseValue(ped.ProviderName, "Unknown"), ref y);
            DrawPauseDetailLine("DOB / Gender", SafePauseValue(ped.DateOfBirth, "Unknown") + " / " + SafePauseValue(ped.Gender, "Unknown"), "Address: " + SafePauseValue(ped.Address, "Unknown"), ref y);
            DrawPauseDetailLine("License Status", SafePauseValue(ped.LicenseStatus, "Unknown"), SafePauseValue(ped.LicenseExpiration, "No expiration"), ref y);
            DrawPauseDetailLine("Warrant", SafePauseValue(ped.WarrantStatus, "Unknown"), "Wanted / warrant status", ref y);
            DrawPauseDetailLine("Alcohol / Drugs", SafePauseValue(ped.AlcoholStatus, "Unknown") + " / " + SafePauseValue(ped.DrugStatus, "Unknown"), "Impairment indicators", ref y);
            // The priors and evidence lines come from summary helpers rather than from the ped
            // object, so they can show data even when a ped field is blank.
            DrawPauseDetailLine("Priors / History", GetPausePriorsSummaryLine(), "Rows are listed directly under Ped Records like Live CompuPro.", ref y);
            DrawPauseDetailLine("Linked Evidence", GetPauseEvidenceCountText(), "Seized evidence linked by person / traffic stop / plate.", ref y);

            string historySummary;
            // The helper returns the entry list and also fills historySummary, which the preview
            // shows only when it draws no other line.
            List<LocalPersonHistoryEntry> localEntries = BuildDisplayLocalPersonHistoryEntries(ped, out historySummary);
            DrawPauseCompactPriorPreview(ped, localEntries, historySummary, ref y);
        }

        /// <summary>
        /// Draws a header bar and then up to four history lines, with limits that are cumulative
        /// across the three sources. Citations stop once shown reaches 2, arrests at 3 and local
        /// entries at 4. For example, 3 matching citations, 2 arrests and 5 local entries produce 2
        /// citation lines, 1 arrest line and 1 local line. With no citations, arrests may fill 3
        /// lines. Any exception stops further lines, but lines already drawn stay on screen.
        /// </summary>
        private void DrawPauseCompactPriorPreview(CompuProPedRecord ped, List<LocalPersonHistoryEntry> entries, string historySummary, ref int y)
        {
            int panelX = 764;
            int panelW = 580;
            // Rectangles are positioned by their centre, so panelX + panelW / 2 (1054) centres the
            // 580-pixel-wide box over the panel. The header box spans 44 pixels below y and a
            // 2-pixel amber rule sits on its top edge.
            DrawPauseRectPx(panelX + panelW / 2, y + 22, panelW, 44, 0, 16, 40, 224);
            DrawPauseRectPx(panelX + panelW / 2, y, panelW, 2, 236, 176, 34, 170);
            DrawPauseTextPx("RECENT LEGAL HISTORY", panelX + 16, y + 8, 0.205f, 110, 205, 255, 245, false);
            DrawPauseTextPx("Select prior rows on the left for the full detail card.", panelX + 258, y + 8, 0.19f, 230, 230, 230, 225, false);
            // The header band takes 52 pixels, so the first history line starts 8 pixels below the
            // 44-pixel box.
            y += 52;

            string search = ped == null ? string.Empty : ped.FullName;
            int shown = 0;
            try
            {
                // Stored citations and arrests are searched only when the ped has a non-blank name
                // and a data store is present. The local entries below are drawn even without a
                // name.
                if (!string.IsNullOrWhiteSpace(search) && _context != null && _context.DataStore != null)
                {
                    // Requests 30 recent citations and keeps only those whose person name
                    // IsSameSubject matches with the ped's full name. Null records are skipped
                    // without counting.
                    List<CitationRecord> citations = _context.DataStore.GetRecentCitations(30);
                    for (int i = 0; citations != null && i < citations.Count && shown < 2; i++)
                    {
                        CitationRecord citation = citations[i];
                        if (citation == null || !IsSameSubject(search, citation.PersonName)) continue;
                        DrawPauseSmallHistoryLine("Citation", FirstNonEmpty(new string[] { citation.Offense, "Citation" }), FormatShortDate(citation.CreatedUtc), ref y);
                        shown++;
                    }

                    List<ArrestReportRecord> arrests = _context.DataStore.GetRecentArrestReports(30);
                    for (int i = 0; arrests != null && i < arrests.Count && shown < 3; i++)
                    {
                        ArrestReportRecord arrest = arrests[i];
                        if (arrest == null || !IsSameSubject(search, arrest.PersonName)) continue;
                        DrawPauseSmallHistoryLine("Arrest", FirstNonEmpty(new string[] { arrest.Charge, "Arrest" }), FormatShortDate(arrest.CreatedUtc), ref y);
                        shown++;
                    }
                }

                // Local entries get no name check, because they were already built for this ped. A
                // blank category falls back to Background and a blank title falls back to Prior.
                for (int i = 0; entries != null && i < entries.Count && shown < 4; i++)
                {
                    LocalPersonHistoryEntry entry = entries[i];
                    if (entry == null) continue;
                    DrawPauseSmallHistoryLine(FirstNonEmpty(new string[] { entry.Category, "Background" }), FirstNonEmpty(new string[] { entry.Title, "Prior" }), FormatShortDate(entry.EventUtc), ref y);
                    shown++;
                }
            }
            catch
            {
            }

            // Runs when nothing was drawn, either because nothing matched or because an exception
            // came before the first line. It shows the history summary or a default message with
            // no date.
            if (shown == 0)
            {
                DrawPauseSmallHistoryLine("History", FirstNonEmpty(new string[] { historySummary, "No prior history found" }), string.Empty, ref y);
            }
        }

        /// <summary>
        /// Draws one history row as a 36-pixel box with a 6-pixel amber strip on its left edge, and
        /// advances y by 42, which leaves a 6-pixel gap. The value is passed through Shorten with
        /// 62, and the date is drawn near the right edge only when it is not blank.
        /// </summary>
        private void DrawPauseSmallHistoryLine(string label, string value, string dateText, ref int y)
        {
            int panelX = 764;
            int panelW = 580;
            DrawPauseRectPx(panelX + panelW / 2, y + 18, panelW, 36, 0, 18, 45, 200);
            DrawPauseRectPx(panelX + 3, y + 18, 6, 28, 236, 176, 34, 120);
            DrawPauseTextPx(label, panelX + 16, y + 8, 0.195f, 110, 205, 255, 238, false);
            DrawPauseTextPx(Shorten(value, 62), panelX + 150, y + 8, 0.205f, 238, 238, 238, 240, false);
            if (!string.IsNullOrWhiteSpace(dateText))
            {
                DrawPauseTextPx(dateText, panelX + panelW - 92, y + 8, 0.185f, 236, 176, 34, 230, false);
            }
            y += 42;
        }

        /// <summary>
        /// Draws the modal legal detail card only while _legalDetailWindowOpen is set, showing the
        /// _legalDetail* fields that are filled elsewhere. A translucent black rectangle covering
        /// the virtual screen is drawn first so the card stands out over the shell.
        /// </summary>
        private void DrawPauseLegalDetailOverlay()
        {
            if (!_legalDetailWindowOpen)
            {
                return;
            }

            DrawPauseRectPx(960, 540, VirtualScreenWidth, VirtualScreenHeight, 0, 0, 0, 126);
            DrawPauseRectPx(960, 540, 940, 560, 0, 8, 24, 248);
            DrawPauseRectPx(960, 282, 940, 44, 0, 18, 46, 250);
            DrawPauseRectPx(960, 305, 940, 2, 236, 176, 34, 230);
            DrawPauseTextPx(Shorten(_legalDetailTitle, 62), 520, 269, 0.285f, 110, 210, 255, 250, false);
            DrawPauseTextPx(Shorten(_legalDetailSubtitle, 96), 520, 312, 0.21f, 238, 238, 238, 236, false);

            // Five lines spaced 40 pixels apart start at 360, so the last box spans 520 to 552.
            // The narrative box, centred at 650 with height 116, begins at 592 and so sits below
            // them without overlap.
            int y = 360;
            DrawPauseDetailOverlayLine("Fine / Bond", _legalDetailFine, ref y);
            DrawPauseDetailOverlayLine("Sentence", _legalDetailSentence, ref y);
            DrawPauseDetailOverlayLine("Probation", _legalDetailProbation, ref y);
            DrawPauseDetailOverlayLine("Outcome", _legalDetailOutcome, ref y);
            DrawPauseDetailOverlayLine("Source", _legalDetailSource, ref y);

            DrawPauseRectPx(960, 650, 860, 116, 0, 18, 45, 230);
            DrawPauseTextPx("NARRATIVE / NOTES", 548, 604, 0.205f, 110, 205, 255, 245, false);
            // The narrative is limited to 148 characters through Shorten and is drawn as a single
            // line.
            DrawPauseTextPx(Shorten(_legalDetailNarrative, 148), 548, 632, 0.205f, 238, 238, 238, 238, false);
            DrawPauseTextPx("BACK / ESC closes detail", 1250, 776, 0.19f, 236, 176, 34, 245, false);
        }

        /// <summary>
        /// Draws a 32-pixel label and value strip and advances y by 40. The label sits at a fixed x
        /// of 548 and the value at 742, shortened with 100.
        /// </summary>
        private void DrawPauseDetailOverlayLine(string label, string value, ref int y)
        {
            DrawPauseRectPx(960, y + 16, 860, 32, 0, 18, 45, 214);
            DrawPauseTextPx(label, 548, y + 5, 0.205f, 110, 205, 255, 245, false);
            DrawPauseTextPx(Shorten(value, 100), 742, y + 5, 0.205f, 238, 238, 238, 245, false);
            y += 40;
        }

        /// <summary>
        /// Draws the text-entry card only while _keyboardInputActive is set, coloured from the
        /// current palette. Its backdrop alpha of 190 is darker than the 126 used by the legal
        /// detail card. The title and hint come from _keyboardInputField, and the value is drawn
        /// with a cursor inserted at _keyboardInputCursorIndex before being shortened with 92.
        /// </summary>
        private void DrawPauseKeyboardInputOverlay()
        {
            if (!_keyboardInputActive)
            {
                return;
            }

            CadPalette palette = GetCurrentPalette();
            DrawPauseRectPx(960, 540, VirtualScreenWidth, VirtualScreenHeight, 0, 0, 0, 190);
            DrawPauseRectPx(960, 535, 930, 262, palette.PanelR, palette.PanelG, palette.PanelB, 252);
            DrawPauseRectPx(960, 421, 930, 50, palette.SidebarR, palette.SidebarG, palette.SidebarB, 252);
            DrawPauseRectPx(960, 448, 930, 2, palette.AccentR, palette.AccentG, palette.AccentB, 232);

            DrawPauseTextPx(GetInputTitle(_keyboardInputField), 524, 407, 0.285f, palette.AccentR, palette.AccentG, palette.AccentB, 250, false);
            DrawPauseTextPx(Shorten(GetInputHint(_keyboardInputField), 112), 524, 466, 0.205f, 238, 238, 238, 238, false);
            DrawPauseRectPx(960, 550, 810, 48, palette.SelectedR, palette.SelectedG, palette.SelectedB, 238);
            DrawPauseRectPx(960, 550, 810, 2, palette.AccentR, palette.AccentG, palette.AccentB, 200);
            DrawPauseTextPx(Shorten(InsertInputCursor(_keyboardInputValue, _keyboardInputCursorIndex), 92), 578, 536, 0.242f, 252, 252, 252, 250, false);
            // Only draws the key legend; the keys it names are handled outside this method.
            DrawPauseTextPx("ENTER save    BACKSPACE delete    LEFT/RIGHT cursor    ESC cancel", 568, 626, 0.2f, palette.AccentR, palette.AccentG, palette.AccentB, 245, false);
        }

        /// <summary>
        /// Draws the footer hints at fixed positions. BACK and DEL correspond to the handler below,
        /// where either key closes an open detail card or else the computer.
        /// </summary>
        private void DrawPauseComputerInstructions()
        {
            DrawPauseTextPx("Q / E or ← / → Browse Tabs", 288, 871, 0.185f, 220, 230, 238, 230, false);
            DrawPauseButtonHint(1386, 852, "Back", "BACK");
            DrawPauseButtonHint(1510, 852, "Close", "DEL");
            DrawPauseButtonHint(1636, 852, "Select", "ENT");
        }

        /// <summary>
        /// The label is drawn 64 pixels left of x and skipped when blank. The key cap is a 56 by 26
        /// box centred on x, with its text drawn centred (the final true argument).
        /// </summary>
        private void DrawPauseButtonHint(int x, int y, string label, string key)
        {
            CadPalette palette = GetCurrentPalette();
            if (!string.IsNullOrWhiteSpace(label))
            {
                DrawPauseTextPx(label, x - 64, y + 3, 0.19f, 238, 238, 238, 235, false);
            }
            DrawPauseRectPx(x, y + 11, 56, 26, palette.SelectedR, palette.SelectedG, palette.SelectedB, 232);
            DrawPauseTextPx(key, x, y + 5, 0.18f, palette.AccentTextR, palette.AccentTextG, palette.AccentTextB, 245, true);
        }

        /// <summary>
        /// Builds a fresh row list on every call, so the rows always reflect the current lookups,
        /// selections and config. Action strings such as Tab:Ped, Evidence:Weapon or
        /// RecentPerson:&lt;name&gt; are carried on the rows for ExecutePauseComputerRow to act on.
        /// </summary>
        private List<PauseComputerRow> GetPauseComputerRows()
        {
            List<PauseComputerRow> rows = new List<PauseComputerRow>();
            // Clamping keeps an out-of-range tab index on the first or last tab instead of
            // throwing. A tab name that matches none of the branches below falls through to the
            // system rows.
            string tab = PauseComputerTabs[Clamp(_pauseComputerTabIndex, 0, PauseComputerTabs.Length - 1)];

            if (tab == "DASHBOARD")
            {
                rows.Add(PauseHeader("SESSION STATUS"));
                rows.Add(PauseInfo("Computer", "Online / Pause mode", "CompuPro is paused and owns input."));
                rows.Add(PauseAction("Traffic Stop", GetTrafficStopPauseSummary(), "Tab:Traffic", "Open the active traffic stop workspace."));
                rows.Add(PauseAction("Vehicle", GetPauseVehicleSummaryLine(), "Tab:Vehicle", "Open vehicle records."));
                rows.Add(PauseAction("Person", GetPausePersonSummaryLine(), "Tab:Ped", "Open ped records."));
                rows.Add(PauseAction("Ped Priors / History", GetPausePriorsSummaryLine(), "Tab:Ped", "Open ped records with citations, arrests, warrants, and generated background history."));
                rows.Add(PauseAction("Alerts", GetPauseAlertCountText(), "Tab:Vehicle", "Open ALPR/RoadWatch alert records."));
                rows.Add(PauseHeader("QUICK ACTIONS"));
                rows.Add(PauseAction("Search Vehicle", string.Empty, "SearchVehicle", "Run a plate lookup."));
                rows.Add(PauseAction("Search Person", string.Empty, "SearchPerson", "Run a person lookup."));
                rows.Add(PauseAction("Citation Writer", string.Empty, "Tab:Reports", "Open reports/actions."));
                rows.Add(PauseAction("Close CompuPro", string.Empty, "Close", "Return to patrol."));
            }
            else if (tab == "PED RECORDS")
            {
                rows.Add(PauseHeader("PED RECORDS"));
                // The value column shows the last manual person search, with an empty fallback
                // when none exists.
                rows.Add(PauseAction("SEARCH PED", SafePauseValue(_manualPersonLookup, ""), "SearchPerson", "Search by first, last, or full name."));
                rows.Add(PauseAction("Open Traffic Stop Subject", string.Empty, "OpenStopSubject", "Only opens after the subject has actually been ID'd."));
                rows.Add(PauseHeader("IDENTITY / STATUS"));
                AddPausePedIdentityRows(rows);
                rows.Add(PauseHeader("PRIORS / LEGAL HISTORY"));
                // Passes 16 as the limit for the prior rows appended under this header.
                AddPausePriorRows(rows, 16);
                rows.Add(PauseHeader("EVIDENCE / REPORT ACTIONS"));
                rows.Add(PauseAction("Add Narcotics Evidence", string.Empty, "Evidence:Narcotics", "Add seized narcotics to the active person/stop."));
                rows.Add(PauseAction("Add Weapon Evidence", string.Empty, "Evidence:Weapon", "Add seized weapon evidence."));
                rows.Add(PauseAction("Add Other Evidence", string.Empty, "Evidence:Other Evidence", "Add custom evidence."));
                // The value text shows how many offenses and charges are already selected, so the
                // counts stay visible from the ped tab.
                rows.Add(PauseAction("Open Citation Writer", _citationSelectedOffenses.Count.ToString() + " selected", "Tab:Reports", "Open citation/report tools with this person context."));
                rows.Add(PauseAction("Open Arrest Report", _arrestSelectedCharges.Count.ToString() + " selected", "Tab:Reports", "Open arrest report tools with this person context."));
                rows.Add(PauseAction("Add Officer Note", string.Empty, "OfficerNote", "Attach an officer note to the active person/stop context."));
                rows.Add(PauseAction("Attach To Case File", string.Empty, "Case:Person", "Create/link a case file entry."));
                rows.Add(PauseAction("Clear Person Context", string.Empty, "ClearPerson", "Clear current person lookup."));
                AddRecentPersonPauseRows(rows, 6);
            }
            else if (tab == "VEHICLE RECORDS")
            {
                rows.Add(PauseHeader("VEHICLE RECORDS"));
                rows.Add(PauseAction("SEARCH VEHICLE", SafePauseValue(_manualPlateLookup, ""), "SearchVehicle", "Search by plate number."));
                rows.Add(PauseAction("Open Traffic Stop Vehicle", string.Empty, "OpenStopVehicle", "Open the active pullover vehicle/plate."));
                rows.Add(PauseAction("Open Owner Record", string.Empty, "OpenVehicleOwner", "Open the owner returned by the provider."));
                rows.Add(PauseAction("Clear Vehicle Context", string.Empty, "ClearVehicle", "Clear current vehicle lookup."));
                AddRecentVehiclePauseRows(rows, 6);
                AddAlertPauseRows(rows, 6);
            }
            else if (tab == "FIREARM RECORDS")
            {
                rows.Add(PauseHeader("FIREARM RECORDS"));
                rows.Add(PauseAction("SEARCH FIREARM", SafePauseValue(_manualFirearmLookup, ""), "SearchFirearm", "Search by serial number."));
                rows.Add(PauseAction("Open Registered Owner", string.Empty, "OpenFirearmOwner", "Open the registered owner record."));
                rows.Add(PauseAction("Clear Firearm Context", string.Empty, "ClearFirearm", "Clear current firearm lookup."));
            }
            else if (tab == "REPORTS")
            {
                rows.Add(PauseHeader("CITATION WRITER"));
                rows.Add(PauseAction("Search Citation Offenses", SafePauseValue(_citationReportSearch, ""), "CitationAdd", "Search the same offense catalog Live CompuPro uses."));
                // Appends up to 4 offense search results directly under the search row.
                // AddPauseArrestResultRows does the same for charges below.
                AddPauseCitationResultRows(rows, 4);
                rows.Add(PauseAction("Edit Citation Notes", Shorten(_citationNotes, 26), "CitationNotes", "Add short notes to citation."));
                rows.Add(PauseAction("Attach Latest RoadWatch Evidence", string.Empty, "CitationRoadWatch", "Attach recent radar/RoadWatch evidence."));
                rows.Add(PauseAction("Clear Selected Offenses", _citationSelectedOffenses.Count.ToString(), "CitationClear", "Clear selected citation offenses."));
                rows.Add(PauseAction("Submit Citation", string.Empty, "CitationSubmit", "Submit citation and create court/case history."));

                rows.Add(PauseHeader("ARREST REPORT"));
                rows.Add(PauseAction("Search Arrest Charges", SafePauseValue(_arrestReportSearch, ""), "ArrestAdd", "Search the same charge catalog Live CompuPro uses."));
                AddPauseArrestResultRows(rows, 4);
                rows.Add(PauseAction("Edit Arrest Narrative", Shorten(_arrestNotes, 26), "ArrestNotes", "Edit arrest report narrative."));
                rows.Add(PauseAction("Clear Selected Charges", _arrestSelectedCharges.Count.ToString(), "ArrestClear", "Clear selected arrest charges."));
                rows.Add(PauseAction("Submit Arrest Report", string.Empty, "ArrestSubmit", "Submit arrest report and create court/case history."));

                rows.Add(PauseHeader("COURT / CASES"));
                rows.Add(PauseAction("Toggle Court View", FirstNonEmpty(new string[] { _activeCourtTab, "Pending" }), "CourtToggle", "Switch pending/resolved court cases."));
                rows.Add(PauseAction("Attach Current Context To Case", string.Empty, "Case:Reports", "Attach current context to a case file."));
                rows.Add(PauseAction("Cycle Shift History Filter", FirstNonEmpty(new string[] { _activeShiftHistoryTab, "All" }), "HistoryCycle", "Cycle shift history filter."));
            }
            else if (tab == "TRAFFIC STOP")
            {
                rows.Add(PauseHeader("TRAFFIC STOP SESSION"));
                rows.Add(PauseInfo("Status", GetTrafficStopPauseSummary(), "Active pullover workspace."));
                rows.Add(PauseAction("Open Stop Vehicle Record", string.Empty, "OpenStopVehicle", "Open active traffic stop vehicle."));
                rows.Add(PauseAction("Open Stop Subject Record", string.Empty, "OpenStopSubject", "Only after the subject is identified."));
                rows.Add(PauseAction("Open Stop Subject Priors", GetPausePriorsSummaryLine(), "Tab:Ped", "Open subject priors after ID inside Ped Records."));
                rows.Add(PauseAction("Add Narcotics Evidence", string.Empty, "Evidence:Narcotics", "Attach contraband to this traffic stop."));
                rows.Add(PauseAction("Add Weapon Evidence", string.Empty, "Evidence:Weapon", "Attach weapon evidence to this traffic stop."));
                rows.Add(PauseAction("Add Other Evidence", string.Empty, "Evidence:Other Evidence", "Attach custom evidence to this traffic stop."));
                rows.Add(PauseAction("Attach Stop To Case File", string.Empty, "Case:Traffic Stop Session", "Create/link case file entry."));
            }
            else
            {
                rows.Add(PauseHeader("SYSTEM"));
                rows.Add(PauseInfo("Display Mode", "Pause", "Controlled only by settings.ini."));
                rows.Add(PauseAction("Color Palette", NormalizeCadPaletteName(_context.Config.PatrolLinkCad.CadColorPalette), "CyclePalette", "Cycles the shared CompuPro palette used by Live and Pause displays."));
                rows.Add(PauseHeader("OFFICER / AGENCY PROFILE"));
                rows.Add(PauseAction("Agency Title", SafePauseValue(_context.Config.PatrolLinkCad.CadAgencyTitle, ""), "EditAgency", "Edit the agency title shared with Live CompuPro."));
                rows.Add(PauseAction("Badge Number", SafePauseValue(_context.Config.PatrolLinkCad.OfficerBadgeNumber, ""), "EditBadge", "Edit the officer badge number shared with Live CompuPro."));
                rows.Add(PauseAction("Rank", SafePauseValue(_context.Config.PatrolLinkCad.OfficerRank, ""), "EditRank", "Edit the officer rank shared with Live CompuPro."));
                rows.Add(PauseAction("Callsign", SafePauseValue(_context.Config.PatrolLinkCad.OfficerCallsign, ""), "EditCallsign", "Edit the officer callsign shared with Live CompuPro."));
                rows.Add(PauseAction("Department", SafePauseValue(_context.Config.PatrolLinkCad.OfficerDepartment, ""), "EditDepartment", "Edit the officer department shared with Live CompuPro."));
                rows.Add(PauseHeader("INTEGRATIONS"));
                rows.Add(PauseInfo("Provider", GetActiveRecordsName(), GetPauseStatusDescription()));
                rows.Add(PauseInfo("RawCanvasUI", "Disabled in Pause", "Live mode still uses RawCanvasUI."));
                rows.Add(PauseAction("Refresh Dashboard", string.Empty, "Refresh", "Refresh dashboard status."));
                rows.Add(PauseAction("Close CompuPro", string.Empty, "Close", "Return to patrol."));
            }

            return rows;
        }

        /// <summary>
        /// Fills the recent-people section from search history first and then from identified
        /// people, with max counting both lists together. For example, 4 searches and 5 identified
        /// people with max 6 give all 4 searches and the first 2 identified. A name in both lists
        /// appears twice. The None row is added only when nothing was added.
        /// </summary>
        private void AddRecentPersonPauseRows(List<PauseComputerRow> rows, int max)
        {
            rows.Add(PauseHeader("RECENT PEOPLE"));
            int added = 0;
            for (int i = 0; i < _recentPersonSearches.Count && added < max; i++)
            {
                // The name is appended to the action key so the executor knows which record to
                // open.
                rows.Add(PauseAction("Recent Person", _recentPersonSearches[i], "RecentPerson:" + _recentPersonSearches[i], "Open recent person record."));
                added++;
            }
            for (int i = 0; i < _recentIdentifiedPeople.Count && added < max; i++)
            {
                rows.Add(PauseAction("Identified Person", _recentIdentifiedPeople[i], "RecentPerson:" + _recentIdentifiedPeople[i], "Open identified person record."));
                added++;
            }
            if (added == 0)
            {
                rows.Add(PauseInfo("Recent Person", "None", "No recent person records."));
            }
        }

        /// <summary>
        /// Same pattern as recent people but with one list, giving up to max plate rows and a None
        /// row when the list is empty.
        /// </summary>
        private void AddRecentVehiclePauseRows(List<PauseComputerRow> rows, int max)
        {
            rows.Add(PauseHeader("RECENT VEHICLES"));
            int added = 0;
            for (int i = 0; i < _recentVehicleSearches.Count && added < max; i++)
            {
                rows.Add(PauseAction("Recent Plate", _recentVehicleSearches[i], "RecentPlate:" + _recentVehicleSearches[i], "Open recent vehicle record."));
                added++;
            }
            if (added == 0)
            {
                rows.Add(PauseInfo("Recent Plate", "None", "No recent plate records."));
            }
        }

        /// <summary>
        /// Each alert adds two rows, one to open the vehicle and one to clear the hit, so max 6 can
        /// add 12 rows plus the header. Null hits are skipped and not counted.
        /// </summary>
        private void AddAlertPauseRows(List<PauseComputerRow> rows, int max)
        {
            rows.Add(PauseHeader("ALPR / ROADWATCH"));
            List<AlprHitRecord> alerts = GetCadAlprAlerts();
            int shown = 0;
            for (int i = 0; i < alerts.Count && shown < max; i++)
            {
                AlprHitRecord hit = alerts[i];
                if (hit == null) continue;
                string plate = SafePauseValue(hit.Plate, "Unknown");
                // The plate, including its Unknown fallback, is used both in the display text and
                // in the AlertPlate: and ClearAlert: action keys.
                rows.Add(PauseAction("Alert", plate + " / " + SafePauseValue(hit.ReturnStatus, "Flagged"), "AlertPlate:" + plate, "Open alert vehicle record."));
                rows.Add(PauseAction("Clear Alert", plate, "ClearAlert:" + plate, "Clear this ALPR/RoadWatch hit."));
                shown++;
            }
            if (shown == 0)
            {
                rows.Add(PauseInfo("Alerts", "None", "No active ALPR/RoadWatch alerts."));
            }
        }

        /// <summary>
        /// Acts only on keys that went from up to down since the last stored state, so holding a
        /// key fires once. If reading any key throws, every flag stays false for that call. The
        /// order is tab change, row movement, mouse click, Enter, and then Back or Delete. A tab
        /// change rebuilds rows so that any movement, click or Enter later in the same call works
        /// on the new tab's rows.
        /// </summary>
        private void HandlePauseComputerShellInput(List<PauseComputerRow> rows)
        {
            bool upDown = false;
            bool downDown = false;
            bool enterDown = false;
            bool backDown = false;
            bool deleteDown = false;
            bool qDown = false;
            bool eDown = false;
            bool leftDown = false;
            bool rightDown = false;
            bool mouseDown = false;
            try
            {
                upDown = Game.IsKeyDownRightNow(Keys.Up);
                downDown = Game.IsKeyDownRightNow(Keys.Down);
                enterDown = Game.IsKeyDownRightNow(Keys.Return);
                // Backspace and Escape share one flag, so either can close a detail card or the
                // computer.
                backDown = Game.IsKeyDownRightNow(Keys.Back) || Game.IsKeyDownRightNow(Keys.Escape);
                deleteDown = Game.IsKeyDownRightNow(Keys.Delete);
                qDown = Game.IsKeyDownRightNow(Keys.Q);
                eDown = Game.IsKeyDownRightNow(Keys.E);
                leftDown = Game.IsKeyDownRightNow(Keys.Left);
                rightDown = Game.IsKeyDownRightNow(Keys.Right);
                mouseDown = IsLeftMouseDown();
            }
            catch
            {
            }

            // Q and Left both go to the previous tab, and E and Right both go to the next. A press
            // of both pairs in one call applies both changes in turn.
            if ((qDown && !_pauseQWasDown) || (leftDown && !_pauseLeftWasDown))
            {
                SetPauseComputerTab(_pauseComputerTabIndex - 1);
                rows = GetPauseComputerRows();
            }

            if ((eDown && !_pauseEWasDown) || (rightDown && !_pauseRightWasDown))
            {
                SetPauseComputerTab(_pauseComputerTabIndex + 1);
                rows = GetPauseComputerRows();
            }

            if (upDown && !_upWasDown)
            {
                MovePauseComputerRow(rows, -1);
            }

            if (downDown && !_downWasDown)
            {
                MovePauseComputerRow(rows, 1);
            }

            // The click is handled before Enter, so a click and an Enter press in the same call
            // can each execute a row.
            if (mouseDown && !_leftMouseWasDown)
            {
                TryHandlePauseComputerMouseClick(rows);
            }

            if (enterDown && !_enterWasDown)
            {
                ExecuteSelectedPauseComputerRow(rows);
            }

            // When Back, Escape or Delete closes a detail card, only the Back and Delete *WasDown
            // fields are saved on this frame. When it closes the computer, none are saved; fields
            // not saved keep their old values, so a key held then can fire again as a fresh press
            // on a later frame.
            if ((backDown && !_pauseBackWasDown) || (deleteDown && !_pauseDeleteWasDown))
            {
                // An open detail card takes priority, so the first Back or Delete closes only the
                // card and the computer stays open.
                if (_legalDetailWindowOpen)
                {
                    CloseLegalDetailWindow();
                    _pauseBackWasDown = backDown;
                    _pauseDeleteWasDown = deleteDown;
                }
                else
                Close();
            }
            else
            {
                // On the normal path every current key state is stored for the next call's
                // comparison.
                _upWasDown = upDown;
                _downWasDown = downDown;
                _enterWasDown = enterDown;
                _pauseBackWasDown = backDown;
                _pauseDeleteWasDown = deleteDown;
                _pauseQWasDown = qDown;
                _pauseEWasDown = eDown;
                _pauseLeftWasDown = leftDown;
                _pauseRightWasDown = rightDown;
                _leftMouseWasDown = mouseDown;
            }
        }

        /// <summary>
        /// Maps a click to a target in priority order: the alert rail first, then the tab strip,
        /// then the row list. Returns early when no window mouse position is available.
        /// </summary>
        private void TryHandlePauseComputerMouseClick(List<PauseComputerRow> rows)
        {
            int x;
            int y;
            if (!TryGetWindowMousePosition(out x, out y))
            {
                return;
            }

            if (TryHandlePauseAlertRailMouseClick(x, y))
            {
                return;
            }

            int tabY = 128;
            int tabH = 44;
            int tabStartX = PauseComputerShellX + 28;
            // The tab strip spans y from 128 to 172. Tabs start at the shell's x plus 28 and are
            // spaced 152 pixels apart, each with a hit box PauseComputerTabW wide. A click on a
            // tab switches tabs without executing any row.
            if (y >= tabY && y <= tabY + tabH)
            {
                for (int i = 0; i < PauseComputerTabs.Length; i++)
                {
                    int tabX = tabStartX + (i * 152);
                    if (IsPointInside(x, y, tabX, tabY, PauseComputerTabW, tabH))
                    {
                        SetPauseComputerTab(i);
                        return;
                    }
                }
            }

            int listX = PauseComputerShellX + 28;
            // Clicks left or right of the list column, or above its first row, are ignored.
            if (x < listX || x > listX + PauseComputerRowW || y < PauseComputerRowY)
            {
                return;
            }

            const int visibleRows = 15;
            int clickedVisibleRow = (y - PauseComputerRowY) / (PauseComputerRowH + PauseComputerRowGap);
            // firstRow assumes the selected row sits at the bottom of a 15-row window once its
            // index reaches 15. For example, a selection at 20 gives firstRow 6, so clicking
            // visible row 2 targets index 8. Below 15 the window starts at row 0.
            int firstRow = _pauseComputerRowIndex >= visibleRows ? _pauseComputerRowIndex - visibleRows + 1 : 0;
            int clickedIndex = firstRow + clickedVisibleRow;
            if (clickedIndex >= 0 && clickedIndex < rows.Count)
            {
                // The selection moves to the clicked row even when it is a Header or Info row, but
                // only other rows are executed.
                _pauseComputerRowIndex = clickedIndex;
                if (!string.Equals(rows[clickedIndex].Action, "Header", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(rows[clickedIndex].Action, "Info", StringComparison.OrdinalIgnoreCase))
                {
                    ExecutePauseComputerRow(rows[clickedIndex]);
                }
            }
        }

        /// <summary>
        /// Steps the selection in the given direction, wrapping from the last row to the first and
        /// back, and skips rows whose Action is Header. Info rows can be selected. It tries at most
        /// rows.Count steps, so a list made only of headers leaves the index unchanged. For
        /// example, with 5 rows, index 4 and direction +1, the next index is 0, or 1 if row 0 is a
        /// header.
        /// </summary>
        private void MovePauseComputerRow(List<PauseComputerRow> rows, int direction)
        {
            if (rows == null || rows.Count == 0)
            {
                // An empty or null list resets the selection to 0 so that a later list starts at
                // the top.
                _pauseComputerRowIndex = 0;
                return;
            }

            int next = _pauseComputerRowIndex;
            for (int i = 0; i < rows.Count; i++)
            {
                next += direction;
                if (next < 0) next = rows.Count - 1;
                if (next >= rows.Count) next = 0;

                if (!string.Equals(rows[next].Action, "Header", StringComparison.OrdinalIgnoreCase))
                {
                    _pauseComputerRowIndex = next;
                    return;
                }
            }
        }

        /// <summary>
        /// Clamping guards against an index left over from a longer list. For example, index 12
        /// with 10 rows executes row 9. No Action check is made here, so the selected row is passed
        /// on whatever its type.
        /// </summary>
        private void ExecuteSelectedPauseComputerRow(List<PauseComputerRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            PauseComputerRow row = rows[Clamp(_pauseComputerRowIndex, 0, rows.Count - 1)];
            ExecutePauseComputerRow(row);
        }
    }
}
