/*
 * Draws a records-terminal screen onto its parent canvas each frame from a CompuProCanvasState
 * snapshot. Draw reads State once, clamps the display scale and anchor into the fields every
 * helper reads, paints the chrome (header, sidebar, alert rail, footer), then the page named by
 * ActivePage, then any open overlay windows. Later calls paint over earlier ones. Layout is
 * written in 1920x1080 reference coordinates: Fill and Text scale them around 960,540 onto the
 * anchor, and ToScreen and ToScreenPoint then stretch that virtual space onto the parent's Bounds.
 * Safe and Shorten stand in for blank values and trim long ones, so missing data still draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PatrolSuite.Data;
using PatrolSuite.Providers.Records;
using RawCanvasUI.Widgets;
using Graphics = Rage.Graphics;

namespace PatrolSuite.CompuPro.RawCanvas
{
    /// <summary>
    /// The CompuPro screen in Live display mode. Everything is laid out on the 1920x1080
    /// reference canvas that CadController's click handlers use and is moved and scaled the same
    /// way as CadController.SetBounds (around 960,540 onto CadDisplayX/Y at CadDisplayScale), so
    /// each button, row and tab is drawn on the box its handler tests.
    /// </summary>
    public sealed class CompuProCanvasWidget : BaseWidget
    {
        /// <summary>
        /// Size of the virtual canvas. ToScreen and ToScreenPoint divide the parent's size by these
        /// to get the stretch factors, and DrawPlacement clamps the frame inside them.
        /// </summary>
        private const int VirtualWidth = 1920;
        private const int VirtualHeight = 1080;
        private const string UiFont = "Arial";
        /// <summary>
        /// Used as the step between Row lines, the height of most list buttons, and the spacing of
        /// the report builder's category and item rows.
        /// </summary>
        private const int RowHeight = 34;

        /// <summary>
        /// ARGB colours with alpha first. Most are slightly translucent, so the game shows faintly
        /// through the panels.
        /// </summary>
        private static readonly Color Backdrop = Color.FromArgb(235, 5, 15, 25);
        private static readonly Color HeaderFill = Color.FromArgb(245, 13, 30, 46);
        private static readonly Color PanelFill = Color.FromArgb(222, 7, 18, 30);
        private static readonly Color RowFill = Color.FromArgb(205, 10, 28, 42);
        private static readonly Color SelectedFill = Color.FromArgb(238, 36, 78, 112);
        /// <summary>
        /// Used for the stripe under the header, page titles, window headings and the 4-wide bar on
        /// a selected button.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(230, 190, 145, 35);
        private static readonly Color TextMain = Color.FromArgb(245, 225, 235, 245);
        private static readonly Color TextDim = Color.FromArgb(230, 130, 160, 185);
        private static readonly Color TextWarn = Color.FromArgb(245, 240, 185, 105);
        private static readonly Color TextGood = Color.FromArgb(240, 150, 235, 175);

        /// <summary>
        /// Set at the start of every Draw and read by Pixels, Text and TextPx. Before the first
        /// Draw they give an identity mapping: 960 + (x - 960) * 1 = x.
        /// </summary>
        private float _scale = 1f;
        private int _anchorX = VirtualWidth / 2;
        private int _anchorY = VirtualHeight / 2;

        public CompuProCanvasWidget()
        {
            // Sized to the virtual canvas. Draw still returns early unless the state is visible.
            Width = VirtualWidth;
            Height = VirtualHeight;
            IsVisible = false;
        }

        /// <summary>
        /// Set from outside. Draw draws nothing while it is null.
        /// </summary>
        public CompuProCanvasState State { get; set; }

        /// <summary>
        /// Without a parent the bounds are left as they were. Otherwise they are copied from the
        /// parent, so this widget covers the same area it draws into.
        /// </summary>
        public override void UpdateBounds()
        {
            if (Parent == null) return;
            // The widget fills the canvas; the layout below is in 1920x1080 virtual pixels.
            Bounds = ((RawCanvasUI.Interfaces.ISpatial)Parent).Bounds;
        }

        /// <summary>
        /// Order matters because each call paints over the last. The page goes over the chrome, the
        /// windows go over the page, and the placement frame and cursor are drawn last so they sit
        /// above everything.
        /// </summary>
        public override void Draw(Graphics g)
        {
            // Reads State once so a swap mid-frame cannot mix two states.
            CompuProCanvasState state = State;
            if (state == null || !state.Visible) return;

            // The stored scale is a percentage clamped to 70..125 before dividing. For example,
            // 150 becomes 1.25, 50 becomes 0.70 and 100 becomes 1.0.
            _scale = Math.Max(70, Math.Min(125, state.CadDisplayScale)) / 100f;
            // The anchor is clamped to the virtual canvas, so a stored X of -50 draws as if it
            // were 0 and 2500 as if it were 1920.
            _anchorX = Math.Max(0, Math.Min(VirtualWidth, state.CadDisplayX));
            _anchorY = Math.Max(0, Math.Min(VirtualHeight, state.CadDisplayY));

            DrawChrome(g, state);
            DrawPage(g, state);

            // The selection window is only drawn on the two report pages, even when its flag is
            // still set on another page.
            if (state.ReportSelectionWindowOpen && (state.ActivePage == "Citation Writer" || state.ActivePage == "Arrest Report")) DrawReportSelectionWindow(g, state);
            if (state.LegalDetailWindowOpen) DrawLegalDetailWindow(g, state);
            if (state.IsTextInputActive) DrawTextInput(g, state);
            if (state.PlacementMode) DrawPlacement(g, state);
        }

        #region Chrome

        /// <summary>
        /// The backdrop spans 240..1680 by 86..948. The footer band at 914 with height 34 ends
        /// exactly at 948 (86 + 862), so it closes off the bottom of the backdrop.
        /// </summary>
        private void DrawChrome(Graphics g, CompuProCanvasState s)
        {
            Fill(g, 240, 86, 1440, 862, Backdrop);
            Fill(g, 240, 86, 1440, 60, HeaderFill);
            Fill(g, 240, 146, 1440, 3, Accent);
            Text(g, Safe(s.HeaderTitle, "COMPUPRO"), 258, 94, 24, TextMain);
            // The subtitle is shown upper-cased. A blank value shows "AGENCY".
            Text(g, Safe(s.HeaderSubtitle, "Agency").ToUpperInvariant(), 560, 96, 18, Accent);
            // Each missing part becomes "-", or "Native"/"Live" for the last two, so the status
            // line always keeps the same shape.
            Text(g, "Unit " + Safe(s.OfficerCallsign, "-") + " / " + Safe(s.OfficerRank, "-") + " #" + Safe(s.OfficerBadge, "-") + " / Records: " + Safe(s.ProviderStatus, "Native") + " / " + Safe(s.DisplayMode, "Live"), 258, 124, 12, TextDim);
            Text(g, Safe(s.ClockText, "--:--"), 1576, 104, 18, TextMain);

            // CadController.GetTopButtonBoundsPixels.
            Button(g, "Officer Profile", 1250, 100, 150, 34, s.ActivePage == "Officer Profile");
            // Each top button is highlighted while its own page is active.
            Button(g, "Settings", 1420, 100, 130, 34, s.ActivePage == "Settings");

            DrawSidebar(g, s);
            DrawAlertRail(g, s);

            Fill(g, 240, 914, 1440, 34, HeaderFill);
            // The footer text is cut to 96 characters and the status text to 64, keeping both on
            // the single footer band.
            Text(g, Shorten(s.FooterText, 96), 258, 922, 12, TextDim);
            Text(g, "Status: " + Shorten(s.LastStatus, 64), 1020, 922, 12, TextWarn);
        }

        private void DrawSidebar(Graphics g, CompuProCanvasState s)
        {
            Fill(g, 256, 160, 262, 744, PanelFill);
            Text(g, "NAVIGATION", 278, 238, 14, TextDim);
            // A null list is treated as empty, so no buttons are drawn.
            List<string> items = s.NavigationItems ?? new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                // CadController.GetSidebarItemBoundsPixels. The keyboard cursor shows only on Home
                // while no alert is selected, as DrawSidebar does.
                bool cursor = s.ActivePage == "Home" && i == s.SelectedNavigationIndex && s.SelectedAlertIndex < 0;
                // Item i sits at 274 + 42i with height 34, leaving an 8-pixel gap. For example, i
                // = 3 starts at 400. The item is highlighted for the keyboard cursor or when its
                // name equals the active page.
                Button(g, items[i], 278, 274 + (i * 42), 222, 34, cursor || s.ActivePage == items[i]);
            }

            // The officer block has a fixed position and does not move with the number of
            // navigation items.
            Text(g, "OFFICER", 278, 720, 14, TextDim);
            Text(g, "Badge " + Safe(s.OfficerBadge, "-"), 278, 746, 12, TextMain);
            Text(g, Safe(s.OfficerRank, "-"), 278, 768, 12, TextMain);
            Text(g, Safe(s.OfficerCallsign, "-"), 278, 790, 12, TextMain);
            Text(g, Shorten(s.OfficerDepartment, 28), 278, 812, 12, TextMain);
        }

        private void DrawAlertRail(Graphics g, CompuProCanvasState s)
        {
            // The rail panel spans 1286..1624 horizontally. The cards start at 1292 with width
            // 322, which keeps a 6-pixel margin inside it.
            Fill(g, 1286, 160, 338, 744, PanelFill);
            Text(g, "ALPR ALERTS", 1300, 220, 16, TextWarn);
            List<CompuProCanvasAlert> alerts = s.Alerts ?? new List<CompuProCanvasAlert>();
            // The empty-list hint takes the place of the cards. The selected-records block below
            // is drawn either way.
            if (alerts.Count == 0)
            {
                Text(g, "No active ALPR alerts", 1300, 262, 13, TextDim);
                Text(g, "Flagged reads appear here.", 1300, 284, 12, TextDim);
            }

            for (int i = 0; i < alerts.Count; i++)
            {
                CompuProCanvasAlert alert = alerts[i];
                // CadController.GetAlertCardBoundsPixels and GetAlertCloseBoundsPixels: the close
                // box is sized from the scaled card, so it is computed in pixels here too.
                int left, top, width, height;
                // Card i is placed at 258 + 130i in reference space and mapped once. The close box
                // and text offsets are then derived from the scaled card in pixels.
                Pixels(1292, 258 + (i * 130), 322, 112, out left, out top, out width, out height);
                // At scale 1 the card is 322x112, so the close box is 40x37. At scale 0.7 the card
                // is 225x78, which gives 28 and 26, so the minimums raise the box to 34x30 and
                // keep it clickable.
                int closeW = Math.Max(34, width / 8);
                int closeH = Math.Max(30, height / 3);
                FillPx(g, left, top, width, height, alert.Selected ? SelectedFill : RowFill);
                FillPx(g, left + width - closeW, top, closeW, closeH, Color.FromArgb(230, 90, 30, 30));
                // Offsets are multiplied by _scale here because TextPx takes coordinates that are
                // already mapped, not reference coordinates.
                TextPx(g, "X", left + width - closeW + 10 * _scale, top + 6 * _scale, 16, TextMain);
                TextPx(g, "ALPR " + Safe(alert.Plate, "UNKNOWN"), left + 10 * _scale, top + 8 * _scale, 16, TextWarn);
                TextPx(g, Shorten(alert.ReturnStatus, 30), left + 10 * _scale, top + 36 * _scale, 13, TextMain);
                TextPx(g, Shorten(alert.VehicleName, 30), left + 10 * _scale, top + 58 * _scale, 12, TextDim);
                TextPx(g, "Source " + Shorten(alert.Source, 24), left + 10 * _scale, top + 80 * _scale, 11, TextDim);
            }

            Text(g, "SELECTED RECORDS", 1300, 660, 13, TextDim);
            string[] parts = Safe(s.SelectedRecordSummary, "No person | No vehicle | No firearm").Split('|');
            for (int i = 0; i < parts.Length; i++) Text(g, Shorten(parts[i].Trim(), 36), 1300, 686 + (i * 22), 12, TextMain);
        }

        #endregion

        #region Pages

        private void DrawPage(Graphics g, CompuProCanvasState s)
        {
            // The page panel spans 528..1284 by 160..910 and sits between the sidebar and the
            // alert rail.
            Fill(g, 528, 160, 756, 750, PanelFill);
            // A blank page name falls back to Home.
            string page = Safe(s.ActivePage, "Home");
            Text(g, PageTitle(page), 548, 176, 18, Accent);

            // The == comparisons are ordinal and case-sensitive, unlike the case-insensitive tab
            // checks. An unmatched name draws only the panel and its title.
            if (page == "Home") DrawHome(g, s);
            else if (page == "Vehicle Lookup") DrawVehicleLookup(g, s);
            else if (page == "Ped Lookup") DrawPersonLookup(g, s);
            else if (page == "Firearm Search") DrawFirearmSearch(g, s);
            else if (page == "Court Cases") DrawCourtCases(g, s);
            else if (page == "Case Files") DrawCaseFiles(g, s);
            else if (page == "Traffic Stop Session") DrawTrafficStop(g, s);
            else if (page == "Shift History") DrawShiftHistory(g, s);
            else if (page == "Active Callout") DrawActiveCallout(g, s);
            else if (page == "Calendar") DrawCalendar(g, s);
            else if (page == "Officer Profile") DrawOfficerProfile(g, s);
            else if (page == "Settings") DrawSettings(g, s);
            else if (page == "Citation Writer" || page == "Arrest Report") DrawReportBuilder(g, s);
        }

        private static string PageTitle(string page)
        {
            // Three pages get a different title. Every other page name is shown upper-cased.
            if (page == "Vehicle Lookup") return "VEHICLE SEARCH";
            if (page == "Ped Lookup") return "PERSON SEARCH";
            if (page == "Court Cases") return "COURT SYSTEM";
            return page.ToUpperInvariant();
        }

        /// <summary>
        /// The home items on the main rows of CadController.GetRawMainRowBoundsPixels
        /// (TryHandleHomeClick), then the shift summary.
        /// </summary>
        private void DrawHome(Graphics g, CompuProCanvasState s)
        {
            // The navigation items are drawn again as wide rows 44 apart from 294. The highlight
            // does not check the active page because this method only runs on Home.
            List<string> items = s.NavigationItems ?? new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                Button(g, items[i], 590, 294 + (i * 44), 700, RowHeight, i == s.SelectedNavigationIndex && s.SelectedAlertIndex < 0);
            }

            Text(g, "ACTIVE SHIFT", 548, 748, 14, TextDim);
            // Shows the truth status from settings, while the header line shows ProviderStatus.
            Text(g, "Status: Online   Records: " + Safe(s.SettingsProviderTruthStatus, "Native"), 548, 772, 12, TextGood);
            // The count is 0 when the alert list is null.
            Text(g, "ALPR alerts: " + (s.Alerts == null ? 0 : s.Alerts.Count) + "   Background: " + Safe(s.BackgroundName, "None"), 548, 794, 12, TextMain);
            Text(g, Shorten(s.LinkedRecordSummary, 90), 548, 816, 12, TextMain);
        }

        private void DrawSearchBar(Graphics g, string value, string hint)
        {
            // CadController.GetRawSearchFieldBoundsPixels and the Search/Clear buttons of the
            // lookup click handlers.
            Fill(g, 568, 278, 365, 42, RowFill);
            // A blank value shows the hint in the dim colour. A typed value is drawn in the main
            // colour.
            Text(g, string.IsNullOrWhiteSpace(value) ? hint : value, 580, 290, 15, string.IsNullOrWhiteSpace(value) ? TextDim : TextMain);
            // The Search and Clear buttons are never drawn as selected.
            Button(g, "SEARCH", 954, 278, 126, 42, false);
            Button(g, "CLEAR", 1092, 278, 126, 42, false);
        }

        private void DrawVehicleLookup(Graphics g, CompuProCanvasState s)
        {
            // A tab that matches no branch, or a record tab with no record loaded, leaves only the
            // tabs and the search bar on the page.
            string tab = Safe(s.ActiveVehicleTab, "Search");
            DrawTabs(g, new[] { "Search", "Vehicle", "Owner", "History" }, tab);
            // A plate equal to the hint text is treated as empty, so it shows dimmed like the hint
            // instead of looking like a typed plate.
            DrawSearchBar(g, s.ManualPlate == "Click to search plate" ? string.Empty : s.ManualPlate, "Click to search plate");
            CompuProVehicleRecord v = s.VehicleRecord;

            if (tab == "Search")
            {
                // CadController.TryHandleVehicleRecentClick.
                Text(g, "ALPR ALERTS", 584, 356, 13, TextDim);
                Text(g, "RECENT PLATES", 944, 356, 13, TextDim);
                List<CompuProCanvasAlert> alerts = s.Alerts ?? new List<CompuProCanvasAlert>();
                // Up to eight alerts and eight recent plates are drawn in two columns at 584 and
                // 944, one row every 42 pixels.
                for (int i = 0; i < alerts.Count && i < 8; i++) Button(g, Safe(alerts[i].Plate, "UNKNOWN") + "  " + Shorten(alerts[i].ReturnStatus, 18), 584, 387 + (i * 42), 298, RowHeight, alerts[i].Selected);
                List<string> plates = s.RecentVehicleSearches ?? new List<string>();
                for (int i = 0; i < plates.Count && i < 8; i++) Button(g, plates[i], 944, 387 + (i * 42), 328, RowHeight, false);
            }
            else if (tab == "Vehicle" && v != null)
            {
                // Each Row moves y down by 34. The ten fixed rows end at 676. With an ALPR return
                // the eleventh row ends at 710, so the notes land at 678 or 712, above the buttons
                // at 742.
                int y = 336;
                Row(g, "Plate", v.Plate, ref y);
                Row(g, "Model", v.Model, ref y);
                Row(g, "Owner", v.OwnerName, ref y);
                // The registration text turns to the warning colour when the vehicle is flagged.
                Row(g, "Registration", Safe(v.RegistrationStatus, "Unknown") + " / " + Safe(v.RegistrationExpiration, "Unknown"), ref y, v.IsFlagged ? TextWarn : TextMain);
                Row(g, "Insurance", Safe(v.InsuranceStatus, "Unknown") + " / " + Safe(v.InsuranceExpiration, "Unknown"), ref y);
                Row(g, "VIN", v.Vin, ref y);
                Row(g, "Flags", v.Flags, ref y, v.IsFlagged ? TextWarn : TextGood);
                Row(g, "Class", s.VehicleVisualClass, ref y);
                Row(g, "Provider", v.ProviderName, ref y);
                Row(g, "Reference", v.HasActiveVehicle ? "Vehicle still active" : "No live vehicle reference", ref y);
                if (v.SourceHit != null) Row(g, "ALPR return", v.SourceHit.ReturnStatus, ref y, TextWarn);
                Text(g, Shorten(v.Notes, 100), 588, y + 2, 11, TextDim);
                // CadController.TryHandleVehicleLookupClick, Vehicle tab: both button rows answer.
                Button(g, "Owner Record", 588, 742, 190, 42, false);
                Button(g, "Impound Vehicle", 812, 742, 210, 42, false);
                Button(g, "Owner Lookup", 588, 786, 190, 42, false);
                Button(g, "Impound Report", 794, 786, 190, 42, false);
                Button(g, "Add Note", 1000, 786, 170, 42, false);
                Button(g, "Case File", 588, 828, 190, 42, false);
                // The context notes are placed beside the Case File button on the last button row.
                DrawContextNotes(g, s, 1036, 836);
            }
            else if (tab == "Owner" && v != null)
            {
                Text(g, Safe(v.Plate, "No plate") + " / " + Safe(v.Model, "Unknown Vehicle"), 588, 344, 14, TextMain);
                // The owner line is drawn as a button-styled row, never as selected.
                Button(g, "Registered owner: " + Safe(v.OwnerName, "Unknown Owner"), 588, 388, 670, 32, false);
                int y = 440;
                Row(g, "Registration", v.RegistrationStatus, ref y);
                Row(g, "Insurance", v.InsuranceStatus, ref y);
                Row(g, "Flags", v.Flags, ref y, v.IsFlagged ? TextWarn : TextGood);
                Button(g, "Open Owner Record", 588, 572, 220, 42, false);
            }
            else if (tab == "History")
            {
                // CadController.TryHandleVehicleHistoryClick: four of each.
                Text(g, "CITATIONS", 588, 360, 13, TextDim);
                Text(g, "ARREST REPORTS", 934, 360, 13, TextDim);
                List<CitationRecord> citations = s.RecentCitations ?? new List<CitationRecord>();
                // Each label is the date, the plate cut to 10 and the offense cut to 18, so it
                // fits the 315-wide rows.
                for (int i = 0; i < citations.Count && i < 4; i++) Button(g, Date(citations[i].CreatedUtc) + " " + Shorten(citations[i].Plate, 10) + " " + Shorten(citations[i].Offense, 18), 588, 392 + (i * 42), 315, RowHeight, false);
                List<ArrestReportRecord> arrests = s.RecentArrests ?? new List<ArrestReportRecord>();
                for (int i = 0; i < arrests.Count && i < 4; i++) Button(g, Date(arrests[i].CreatedUtc) + " " + Shorten(arrests[i].PersonName, 14) + " " + Shorten(arrests[i].Charge, 14), 934, 392 + (i * 42), 315, RowHeight, false);
                Text(g, "IMPOUNDS", 588, 580, 13, TextDim);
                List<ImpoundReportRecord> impounds = s.RecentImpounds ?? new List<ImpoundReportRecord>();
                // Impounds are listed as plain text 24 apart instead of as buttons.
                for (int i = 0; i < impounds.Count && i < 4; i++) Text(g, Date(impounds[i].CreatedUtc) + "  " + impounds[i].Plate + "  " + impounds[i].VehicleModel + "  " + impounds[i].OwnerName, 588, 606 + (i * 24), 12, TextMain);
            }
        }

        private void DrawPersonLookup(Graphics g, CompuProCanvasState s)
        {
            string tab = Safe(s.ActivePersonTab, "Search");
            DrawTabs(g, new[] { "Search", "Profile", "Priors", "Actions" }, tab);
            // The typed name is passed straight through. A blank value shows the hint.
            DrawSearchBar(g, s.ManualPerson, "Click to search name");
            CompuProPedRecord p = s.PedRecord;

            if (tab == "Search")
            {
                // CadController.TryHandlePersonRecentClick: the current-shift roster.
                Text(g, "CURRENT SHIFT PEOPLE", 584, 400, 13, TextDim);
                List<string> people = s.RecentPersonSearches ?? new List<string>();
                // Up to ten names, 42 apart from 430, so the last row starts at 808.
                for (int i = 0; i < people.Count && i < 10; i++) Button(g, people[i], 584, 430 + (i * 42), 670, RowHeight, false);
                if (people.Count == 0) Text(g, "No people searched or identified this shift.", 584, 436, 12, TextDim);
            }
            else if (tab == "Profile" && p != null)
            {
                // Warnings are highlighted when the warrant text contains "Active" anywhere,
                // ignoring case. A blank status gives no highlight.
                bool warrant = Safe(p.WarrantStatus, string.Empty).IndexOf("Active", StringComparison.OrdinalIgnoreCase) >= 0;
                int y = 336;
                Row(g, "Name", p.FullName, ref y);
                Row(g, "DOB / Gender", Safe(p.DateOfBirth, "Unknown") + " / " + Safe(p.Gender, "Unknown"), ref y);
                Row(g, "Address", p.Address, ref y);
                Row(g, "License", Safe(p.LicenseStatus, "Unknown") + " / " + Safe(p.LicenseExpiration, "Unknown"), ref y);
                Row(g, "Warrants", p.WarrantStatus, ref y, warrant ? TextWarn : TextMain);
                Row(g, "Alcohol / Drugs", Safe(p.AlcoholStatus, "Unknown") + " / " + Safe(p.DrugStatus, "Unknown"), ref y);
                Row(g, "Provider", p.ProviderName, ref y);
                Row(g, "Photo", s.PedVisualStatus, ref y);
                // The history summary and notes follow the last row, so their position depends on
                // y after eight rows (336 + 8 * 34 = 608).
                Text(g, "History: " + Shorten(s.LocalPersonHistorySummary, 80), 588, y + 2, 11, TextDim);
                Text(g, Shorten(p.Notes, 100), 588, y + 20, 11, TextDim);
                // CadController.TryHandlePedLookupClick, Profile tab.
                Button(g, "Citation", 588, 692, 210, 42, false);
                Button(g, "Arrest", 820, 692, 180, 42, false);
                Button(g, "Add Note", 1030, 692, 148, 42, false);
                Button(g, "Case File", 588, 736, 210, 36, false);
                DrawContextNotes(g, s, 820, 760);
            }
            else if (tab == "Priors")
            {
                // Drawn even when no person is loaded. DrawPriors then shows the empty message.
                DrawPriors(g, s);
            }
            else if (tab == "Actions")
            {
                // CadController.TryHandlePedLookupClick, Actions tab.
                Text(g, "Subject: " + (p == null ? "No person selected" : Safe(p.FullName, "Unknown")), 588, 350, 14, TextMain);
                Button(g, "Write Citation", 588, 396, 220, 44, false);
                Button(g, "Arrest Report", 836, 396, 220, 44, false);
                Button(g, "Add Note", 588, 474, 220, 44, false);
                Button(g, "Attach Case File", 836, 474, 220, 44, false);
                Button(g, "Narcotics", 588, 542, 210, RowHeight, false);
                Button(g, "Weapon", 812, 542, 190, RowHeight, false);
                Button(g, "Other Evidence", 1036, 542, 220, RowHeight, false);
                DrawContextNotes(g, s, 588, 600);
            }
        }

        /// <summary>
        /// CadController.TryHandlePersonPriorsClick: up to four citations and arrests of the
        /// subject in 54-high rows from 444, one empty row when there are none, a 48 gap, then up
        /// to three background rows.
        /// </summary>
        private void DrawPriors(Graphics g, CompuProCanvasState s)
        {
            // With no person loaded the subject is empty, and IsSameSubject rejects empty names,
            // so no report matches.
            string subject = s.PedRecord == null ? string.Empty : s.PedRecord.FullName;
            Text(g, "REPORTS FOR " + Safe(subject, "NO PERSON").ToUpperInvariant(), 588, 410, 13, TextDim);
            int top = 444;
            int shown = 0;
            List<CitationRecord> citations = s.RecentCitations ?? new List<CitationRecord>();
            // Citations fill the four slots first. With three matching citations and two arrests,
            // three citations and one arrest are shown. Null or non-matching entries are skipped
            // without using a slot.
            for (int i = 0; i < citations.Count && shown < 4; i++)
            {
                if (citations[i] == null || !IsSameSubject(subject, citations[i].PersonName)) continue;
                Button(g, "Citation  " + Shorten(citations[i].Offense, 34) + "  " + Date(citations[i].CreatedUtc) + (citations[i].Served ? "  served" : "  unserved"), 588, top, 670, 50, false);
                top += 54;
                shown++;
            }

            List<ArrestReportRecord> arrests = s.RecentArrests ?? new List<ArrestReportRecord>();
            for (int i = 0; i < arrests.Count && shown < 4; i++)
            {
                if (arrests[i] == null || !IsSameSubject(subject, arrests[i].PersonName)) continue;
                Button(g, "Arrest  " + Shorten(arrests[i].Charge, 36) + "  " + Date(arrests[i].CreatedUtc), 588, top, 670, 50, false);
                top += 54;
                shown++;
            }

            // The empty message keeps a row's worth of space. Traced: the text goes at 460, top
            // becomes 498, the header at 514, and the background rows start at 546. With four
            // reports the header sits at 676 and the rows start at 708.
            if (shown == 0)
            {
                Text(g, "No citations or arrests on file.", 600, top + 16, 12, TextDim);
                top += 54;
            }

            Text(g, "BACKGROUND / WARRANTS", 588, top + 16, 13, TextDim);
            top += 48;
            List<LocalPersonHistoryEntry> entries = s.LocalPersonHistoryEntries ?? new List<LocalPersonHistoryEntry>();
            // The limit counts list positions, not drawn rows, so null entries among the first
            // three leave fewer than three rows.
            for (int i = 0; i < entries.Count && i < 3; i++)
            {
                if (entries[i] == null) continue;
                Button(g, Safe(entries[i].Category, "Background") + "  " + Shorten(entries[i].Title, 40) + "  " + Date(entries[i].EventUtc), 588, top, 670, 50, false);
                top += 54;
            }
        }

        private void DrawFirearmSearch(Graphics g, CompuProCanvasState s)
        {
            string tab = Safe(s.ActiveFirearmTab, "Search");
            DrawTabs(g, new[] { "Search", "Weapon", "Owner", "History" }, tab);
            // The typed serial is passed straight through. A blank value shows the hint.
            DrawSearchBar(g, s.ManualFirearm, "Click to search serial");
            CompuProFirearmRecord f = s.FirearmRecord;

            if (tab == "Search")
            {
                // CadController.TryHandleFirearmRecentClick.
                Text(g, "RECENT FIREARMS", 588, 360, 13, TextDim);
                List<CachedFirearmRecord> firearms = s.RecentFirearms ?? new List<CachedFirearmRecord>();
                // Up to eight recent firearms, each labelled serial, model and status, one row
                // every 42 pixels from 392.
                for (int i = 0; i < firearms.Count && i < 8; i++) Button(g, firearms[i].SerialNumber + "  " + firearms[i].ModelName + "  " + firearms[i].Status, 588, 392 + (i * 42), 670, RowHeight, false);
            }
            else if (tab == "Weapon" && f != null)
            {
                // Nine rows from 336 end at 642, so the notes sit at 644, above the buttons at
                // 720.
                int y = 336;
                Row(g, "Serial", f.SerialNumber, ref y);
                Row(g, "Weapon", Safe(f.ModelName, "Unknown") + " / " + Safe(f.WeaponType, "Unknown"), ref y);
                // The status is drawn in the warning colour for a flagged weapon and in the good
                // colour otherwise.
                Row(g, "Status", f.Status, ref y, f.IsFlagged ? TextWarn : TextGood);
                Row(g, "Permit", f.PermitStatus, ref y);
                Row(g, "Owner", Safe(f.RegisteredOwner, "Unknown") + " / " + Safe(f.OwnerDob, "Unknown"), ref y);
                Row(g, "Found on", f.FoundOnPerson, ref y);
                Row(g, "Found in", f.FoundInVehiclePlate, ref y);
                Row(g, "Class", s.FirearmVisualClass, ref y);
                Row(g, "Provider", f.ProviderName, ref y);
                Text(g, Shorten(f.Notes, 100), 588, y + 2, 11, TextDim);
                // CadController.TryHandleFirearmLookupClick, Weapon tab.
                Button(g, "Add Note", 588, 720, 190, 42, false);
                Button(g, "Case File", 794, 720, 210, 42, false);
            }
            else if (tab == "Owner" && f != null)
            {
                int y = 336;
                Row(g, "Owner", f.RegisteredOwner, ref y);
                Row(g, "Owner DOB", f.OwnerDob, ref y);
                Row(g, "Vehicle", f.FoundInVehiclePlate, ref y);
                Button(g, "Open Owner", 588, 572, 190, 42, false);
                Button(g, "Open Vehicle", 812, 572, 190, 42, false);
                Button(g, "Arrest Report", 1036, 572, 190, 42, false);
            }
            else if (tab == "History")
            {
                // CadController.TryHandleFilteredShiftHistoryClick with the "Firearm" filter.
                List<ShiftHistoryEntry> entries = s.RecentShiftHistory ?? new List<ShiftHistoryEntry>();
                int shown = 0;
                // Only entries whose category equals "Firearm" (ignoring case) count. A blank
                // category becomes "Unknown" and never matches. Rows are placed by the match
                // count, so they stay contiguous.
                for (int i = 0; i < entries.Count && shown < 10; i++)
                {
                    if (entries[i] == null || !string.Equals(Safe(entries[i].Category, "Unknown"), "Firearm", StringComparison.OrdinalIgnoreCase)) continue;
                    Button(g, Date(entries[i].CreatedUtc) + "  " + entries[i].Title + "  " + Shorten(entries[i].Detail, 40), 588, 392 + (shown * 42), 670, RowHeight, false);
                    shown++;
                }
            }
        }

        /// <summary>
        /// CadController.TryHandleCourtClick: the cases of the active tab on the main rows.
        /// </summary>
        private void DrawCourtCases(Graphics g, CompuProCanvasState s)
        {
            // A blank tab falls back to Pending.
            string tab = Safe(s.ActiveCourtTab, "Pending");
            DrawTabs(g, new[] { "Pending", "Resolved", "Calendar", "Case Files" }, tab);
            List<CourtCaseRecord> cases = s.RecentCourtCases ?? new List<CourtCaseRecord>();
            int shown = 0;
            for (int i = 0; i < cases.Count && shown < 10; i++)
            {
                CourtCaseRecord c = cases[i];
                if (c == null) continue;
                // Pending hides resolved cases and Resolved hides open ones. The Calendar and Case
                // Files tabs apply no filter and list every case.
                if (tab.Equals("Pending", StringComparison.OrdinalIgnoreCase) && c.Resolved) continue;
                if (tab.Equals("Resolved", StringComparison.OrdinalIgnoreCase) && !c.Resolved) continue;
                // Resolved cases show their outcome. Open ones show the court date in local time
                // as MM/dd/yyyy.
                string when = c.Resolved ? c.Outcome : "Court " + c.CourtDateUtc.ToLocalTime().ToString("MM/dd/yyyy");
                Button(g, c.SourceType + "  " + Shorten(c.Subject, 28) + "  " + Shorten(c.ChargeOrOffense, 24) + "  " + when, 590, 294 + (shown * 44), 700, RowHeight, false);
                shown++;
            }

            // The tab name is lower-cased into the message, for example "No pending court cases."
            if (shown == 0) Text(g, "No " + tab.ToLowerInvariant() + " court cases.", 590, 300, 13, TextDim);
        }

        private void DrawCaseFiles(Graphics g, CompuProCanvasState s)
        {
            Text(g, "CASE FILES", 548, 270, 13, TextDim);
            List<EvidenceCaseFileRecord> files = s.RecentCaseFiles ?? new List<EvidenceCaseFileRecord>();
            // Safe falls back to the plate when no person is named. If both are blank, Shorten
            // turns the pair into an empty string.
            for (int i = 0; i < files.Count && i < 8; i++) Text(g, Date(files[i].CreatedUtc) + " " + files[i].SourceType + ": " + Shorten(files[i].Title, 26) + " / " + Shorten(Safe(files[i].PersonName, files[i].Plate), 18), 548, 296 + (i * 28), 12, TextMain);

            Text(g, "OFFICER NOTES", 916, 270, 13, TextDim);
            List<OfficerNoteRecord> notes = s.OfficerNotes ?? new List<OfficerNoteRecord>();
            for (int i = 0; i < notes.Count && i < 8; i++) Text(g, Date(notes[i].CreatedUtc) + " " + Shorten(notes[i].Subject, 18) + ": " + Shorten(notes[i].Note, 26), 916, 296 + (i * 28), 12, TextMain);

            Text(g, "SEIZED EVIDENCE", 548, 560, 13, TextDim);
            List<SeizedEvidenceRecord> evidence = s.RecentSeizedEvidence ?? new List<SeizedEvidenceRecord>();
            for (int i = 0; i < evidence.Count && i < 8; i++) Text(g, Date(evidence[i].CreatedUtc) + " " + evidence[i].Category + ": " + Shorten(evidence[i].ItemName, 24) + " / " + Shorten(Safe(evidence[i].PersonName, evidence[i].Plate), 18), 548, 586 + (i * 28), 12, TextMain);

            Text(g, "LINKED TO SELECTED RECORDS", 916, 560, 13, TextDim);
            List<EvidenceCaseFileRecord> linked = s.ContextCaseAttachments ?? new List<EvidenceCaseFileRecord>();
            for (int i = 0; i < linked.Count && i < 8; i++) Text(g, Date(linked[i].CreatedUtc) + " " + Shorten(linked[i].Title, 40), 916, 586 + (i * 28), 12, TextMain);
        }

        private void DrawTrafficStop(Graphics g, CompuProCanvasState s)
        {
            // Five rows from 276 leave y at 446, so the evidence header is at 452 and up to six
            // items run from 476 to 576, above the buttons at 658.
            int y = 276;
            Row(g, "Stop", s.TrafficStopSessionStatus, ref y, s.TrafficStopSessionAvailable ? TextGood : TextDim);
            Row(g, "Vehicle", s.TrafficStopSessionVehicle, ref y);
            Row(g, "Plate", s.TrafficStopSessionPlate, ref y);
            // The placeholder is shown only during an available session with no subject. Otherwise
            // a blank subject falls through to Row's "Unknown".
            Row(g, "Subject", s.TrafficStopSessionAvailable && string.IsNullOrWhiteSpace(s.TrafficStopSessionSubject) ? "ID pending - not identified yet" : s.TrafficStopSessionSubject, ref y);
            Row(g, "RoadWatch", s.TrafficStopSessionEvidence, ref y);
            Text(g, "SEIZED EVIDENCE", 588, y + 6, 13, TextDim);
            List<SeizedEvidenceRecord> evidence = s.TrafficStopSessionSeizedEvidence ?? new List<SeizedEvidenceRecord>();
            for (int i = 0; i < evidence.Count && i < 6; i++) Text(g, evidence[i].Category + ": " + Shorten(evidence[i].ItemName, 40), 588, y + 30 + (i * 20), 12, TextMain);

            // CadController.TryHandleTrafficStopSessionClick.
            Button(g, "Add Narcotics", 588, 658, 210, RowHeight, false);
            Button(g, "Add Weapon", 812, 658, 190, RowHeight, false);
            Button(g, "Add Other Evidence", 1036, 658, 220, RowHeight, false);
            Text(g, "REPORTS", 588, 756, 13, TextDim);
            Button(g, "Write Citation", 588, 790, 190, RowHeight, false);
            Button(g, "Arrest Report", 812, 790, 190, RowHeight, false);
            Button(g, "Save Case File", 1036, 790, 220, RowHeight, false);
        }

        /// <summary>
        /// CadController.TryHandleShiftHistoryClick over the same tab filter as
        /// GetShiftHistoryForActiveTab.
        /// </summary>
        private void DrawShiftHistory(Graphics g, CompuProCanvasState s)
        {
            // A blank tab falls back to All.
            string tab = Safe(s.ActiveShiftHistoryTab, "All");
            DrawTabs(g, new[] { "All", "Searches", "Reports", "Court" }, tab);
            List<ShiftHistoryEntry> entries = s.RecentShiftHistory ?? new List<ShiftHistoryEntry>();
            int shown = 0;
            for (int i = 0; i < entries.Count && shown < 10; i++)
            {
                ShiftHistoryEntry e = entries[i];
                if (e == null || !MatchesShiftTab(tab, Safe(e.Category, "Unknown"))) continue;
                // Times show as local HH:mm. Rows are 38 tall and 42 apart from 322, so ten rows
                // end at 738.
                Button(g, e.CreatedUtc.ToLocalTime().ToString("HH:mm") + "  " + e.Category + "  " + Shorten(e.Title, 24) + "  " + Shorten(e.Detail, 34), 588, 322 + (shown * 42), 670, 38, false);
                shown++;
            }

            if (shown == 0) Text(g, "No shift history in this view.", 588, 330, 13, TextDim);
        }

        /// <summary>
        /// Each tab accepts a category that contains any of its keywords, ignoring case. "Vehicle
        /// Search" lands in Searches and "Court Case" in Court. A category such as "ALPR Report"
        /// matches both Searches and Reports. An unknown tab name matches nothing.
        /// </summary>
        private static bool MatchesShiftTab(string tab, string category)
        {
            if (tab.Equals("All", StringComparison.OrdinalIgnoreCase)) return true;
            if (tab.Equals("Searches", StringComparison.OrdinalIgnoreCase)) return Has(category, "Vehicle") || Has(category, "Person") || Has(category, "Firearm") || Has(category, "ALPR");
            if (tab.Equals("Reports", StringComparison.OrdinalIgnoreCase)) return Has(category, "Citation") || Has(category, "Arrest") || Has(category, "Impound") || Has(category, "Report");
            if (tab.Equals("Court", StringComparison.OrdinalIgnoreCase)) return Has(category, "Court") || Has(category, "Case");
            return false;
        }

        private void DrawActiveCallout(Graphics g, CompuProCanvasState s)
        {
            // Any tab other than Summary, Details or Location, including Stop, takes the final
            // branch.
            string tab = Safe(s.ActiveCalloutTab, "Summary");
            DrawTabs(g, new[] { "Summary", "Details", "Location", "Stop" }, tab);
            int y = 300;
            // The callout name is shown on every tab, dimmed when no callout is available.
            Row(g, "Callout", s.ActiveCalloutName, ref y, s.ActiveCalloutAvailable ? TextWarn : TextDim);
            if (tab == "Summary")
            {
                Row(g, "Status", s.ActiveCalloutStatus, ref y);
                Row(g, "Priority", s.ActiveCalloutPriority, ref y);
                Row(g, "Unit", s.ActiveCalloutUnit, ref y);
                Row(g, "Source", s.ActiveCalloutSource, ref y);
            }
            else if (tab == "Details")
            {
                Row(g, "Description", s.ActiveCalloutDescription, ref y);
                Row(g, "Advisory", s.ActiveCalloutAdvisory, ref y);
                Row(g, "Agency", s.ActiveCalloutAgency, ref y);
            }
            else if (tab == "Location")
            {
                Row(g, "Location", s.ActiveCalloutLocation, ref y);
                Row(g, "Area", s.ActiveCalloutArea, ref y);
                Row(g, "Distance", s.ActiveCalloutDistance, ref y);
            }
            else
            {
                Row(g, "Traffic stop", s.TrafficStopSessionStatus, ref y);
                // A missing vehicle shows "-" and a missing plate adds nothing.
                Row(g, "Vehicle", Safe(s.TrafficStopSessionVehicle, "-") + " " + Safe(s.TrafficStopSessionPlate, string.Empty), ref y);
                Row(g, "Subject", s.TrafficStopSessionSubject, ref y);
            }

            // CadController.TryHandleActiveCalloutClick.
            Button(g, "Write Citation", 588, 874, 190, RowHeight, false);
            Button(g, "Arrest Report", 812, 874, 190, RowHeight, false);
            Button(g, "Refresh Callout", 1036, 874, 220, RowHeight, false);
        }

        /// <summary>
        /// CadController.TryHandleCalendarClick over BuildCalendarClickEntries: Month shows five
        /// date tiles, the other tabs ten list rows.
        /// </summary>
        private void DrawCalendar(Graphics g, CompuProCanvasState s)
        {
            string mode = Safe(s.ActiveCalendarTab, "Month");
            DrawTabs(g, new[] { "Month", "Court", "Reports", "Shift" }, mode);
            bool month = mode.Equals("Month", StringComparison.OrdinalIgnoreCase);
            // Month shows up to five date tiles. The other tabs show up to ten rows.
            int max = month ? 5 : 10;
            List<KeyValuePair<DateTime, string>> entries = new List<KeyValuePair<DateTime, string>>();

            if (month || mode.Equals("Court", StringComparison.OrdinalIgnoreCase))
            {
                // The cases are sorted in a copy so the state's own list keeps its order. Null
                // entries sort as MaxValue and end up last.
                List<CourtCaseRecord> cases = new List<CourtCaseRecord>(s.RecentCourtCases ?? new List<CourtCaseRecord>());
                cases.Sort(delegate(CourtCaseRecord a, CourtCaseRecord b) { return (a == null ? DateTime.MaxValue : a.CourtDateUtc).CompareTo(b == null ? DateTime.MaxValue : b.CourtDateUtc); });
                for (int i = 0; i < cases.Count && entries.Count < max; i++)
                {
                    // Month keeps only unresolved cases, while the Court tab also lists resolved
                    // ones. Either way cases come earliest court date first.
                    if (cases[i] != null && (!month || !cases[i].Resolved)) entries.Add(Entry(cases[i].CourtDateUtc, "Court: " + cases[i].Subject + " - " + cases[i].ChargeOrOffense + " (" + cases[i].Outcome + ")"));
                }
            }

            // The Reports tab lists reports, and Month uses them to fill slots left after court
            // cases. With two pending cases, Month adds up to three reports. Citations, then
            // arrests, then impounds are added in list order, not sorted by date.
            if (mode.Equals("Reports", StringComparison.OrdinalIgnoreCase) || (month && entries.Count < max))
            {
                foreach (CitationRecord c in s.RecentCitations ?? new List<CitationRecord>()) if (c != null && entries.Count < max) entries.Add(Entry(c.CreatedUtc, "Citation: " + c.PersonName + " - " + c.Offense));
                foreach (ArrestReportRecord a in s.RecentArrests ?? new List<ArrestReportRecord>()) if (a != null && entries.Count < max) entries.Add(Entry(a.CreatedUtc, "Arrest: " + a.PersonName + " - " + a.Charge));
                foreach (ImpoundReportRecord r in s.RecentImpounds ?? new List<ImpoundReportRecord>()) if (r != null && entries.Count < max) entries.Add(Entry(r.CreatedUtc, "Impound: " + r.Plate + " - " + r.VehicleModel));
            }

            // Shift history only appears on the Shift tab. The Court tab gets no reports or shift
            // entries.
            if (mode.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                foreach (ShiftHistoryEntry e in s.RecentShiftHistory ?? new List<ShiftHistoryEntry>()) if (e != null && entries.Count < max) entries.Add(Entry(e.CreatedUtc, e.Category + ": " + e.Title + " - " + e.Detail));
            }

            for (int i = 0; i < entries.Count; i++)
            {
                if (month)
                {
                    // A Month tile is an 84-wide date button with its text beside it, one every 48
                    // pixels. Other tabs put the date and text together in one row every 42
                    // pixels.
                    Button(g, entries[i].Key.ToLocalTime().ToString("MM/dd"), 650, 332 + (i * 48), 84, 40, false);
                    Text(g, Shorten(entries[i].Value, 70), 748, 342 + (i * 48), 13, TextMain);
                }
                else
                {
                    Button(g, entries[i].Key.ToLocalTime().ToString("MM/dd") + "  " + Shorten(entries[i].Value, 72), 588, 332 + (i * 42), 670, RowHeight, false);
                }
            }

            // The message covers an empty list and also a tab name that none of the branches above
            // accept.
            if (entries.Count == 0) Text(g, "Nothing scheduled in this view.", 588, 340, 13, TextDim);
        }

        private void DrawOfficerProfile(Graphics g, CompuProCanvasState s)
        {
            Text(g, "Click a line to edit it.", 604, 290, 12, TextDim);
            // CadController.GetProfileRowBoundsPixels, in TryHandleOfficerProfileClick order.
            string[] labels = { "Badge Number", "Rank", "Callsign", "Department" };
            // The values line up index by index with the labels. Blank ones show "-" through
            // LabeledBox.
            string[] values = { s.OfficerBadge, s.OfficerRank, s.OfficerCallsign, s.OfficerDepartment };
            for (int i = 0; i < labels.Length; i++) LabeledBox(g, labels[i], values[i], 604, 322 + (i * 40), 670, 32);
        }

        private void DrawSettings(Graphics g, CompuProCanvasState s)
        {
            // CadController.GetSettingsSystemRowBoundsPixels and GetSettingsVisualRowBoundsPixels,
            // in TryHandleSettingsClick order.
            Text(g, "SYSTEM", 588, 286, 13, TextDim);
            string[] systemLabels = { "Records provider", "Provider truth", "Availability", "Callout bridge", "Display position" };
            string[] systemValues = { s.SettingsProviderStatus, s.SettingsProviderTruthStatus, s.SettingsProviderAvailability, s.SettingsCalloutBridgeStatus, s.SettingsCadPosition };
            // The count of 5 matches both arrays. Rows are 38 apart from 312, so the last one ends
            // at 500, above the DISPLAY heading at 542.
            for (int i = 0; i < 5; i++) LabeledBox(g, systemLabels[i], systemValues[i], 588, 312 + (i * 38), 670, 36);

            Text(g, "DISPLAY", 588, 542, 13, TextDim);
            string[] visualLabels = { "Agency title", "Color palette", "Custom background", "Background opacity", "Display scale" };
            // The stored scale is shown as is. A stored 150 reads "150%" while the layout uses the
            // clamped 1.25.
            string[] visualValues = { s.HeaderSubtitle, s.ColorPalette, s.SettingsCustomBackground, s.SettingsBackgroundOpacity, s.CadDisplayScale + "%" };
            for (int i = 0; i < 5; i++) LabeledBox(g, visualLabels[i], visualValues[i], 588, 568 + (i * 38), 670, 36);

            // CadController.GetSettingsActionButtonBoundsPixels.
            Button(g, "Edit Placement", 588, 816, 220, 38, false);
            Button(g, "Reset Position", 832, 816, 220, 38, false);
        }

        /// <summary>
        /// CadController.TryHandleLegalReportClick: the search box, five category and five item
        /// rows at the clamped scrolls, the selection summary and the three action buttons.
        /// </summary>
        private void DrawReportBuilder(Graphics g, CompuProCanvasState s)
        {
            // Any mode other than exactly "Arrest", including null, draws the citation version.
            bool citation = s.ReportBuilderMode != "Arrest";
            // The Report tab is always drawn active on this page.
            DrawTabs(g, new[] { "Report", "Priors", "Calendar" }, "Report");
            Text(g, "Subject: " + Safe(s.ReportSubject, "Unknown"), 588, 288, 14, TextMain);
            Text(g, "Vehicle: " + Safe(s.ReportVehicle, "N/A"), 588, 314, 14, TextMain);
            Text(g, Shorten(s.ReportHint, 110), 588, 342, 11, TextDim);

            Text(g, citation ? "OFFENSE CATEGORIES" : "CHARGE CATEGORIES", 588, 430, 13, TextDim);
            Fill(g, 868, 424, 390, 30, RowFill);
            // While a search is active the query is shown. Otherwise a dim prompt worded for the
            // mode is shown.
            Text(g, s.ReportSearchActive ? "Search: " + s.ReportSearchQuery : (citation ? "Search offenses..." : "Search charges..."), 878, 430, 13, s.ReportSearchActive ? TextMain : TextDim);

            List<string> categories = s.ReportCategories ?? new List<string>();
            // Up to five categories are drawn starting at the scroll offset. With scroll 3 and six
            // categories, indices 3, 4 and 5 appear. The open category is highlighted only while
            // no search is active.
            for (int r = 0; r < 5 && s.ReportCategoryScroll + r < categories.Count; r++)
            {
                int index = s.ReportCategoryScroll + r;
                Button(g, Shorten(categories[index], 30), 588, 460 + (r * RowHeight), 258, 30, index == s.ReportOpenCategoryIndex && !s.ReportSearchActive);
            }

            List<string> items = s.ReportItems ?? new List<string>();
            // Items use the same five-row window at their own scroll offset in the right column,
            // each prefixed "+".
            for (int r = 0; r < 5 && s.ReportItemScroll + r < items.Count; r++) Button(g, "+ " + Shorten(items[s.ReportItemScroll + r], 44), 868, 460 + (r * RowHeight), 390, 30, false);
            if (items.Count == 0) Text(g, citation ? "Open a category or search to list offenses." : "Open a category or search to list charges.", 868, 466, 12, TextDim);

            List<string> selected = s.ReportSelectedItems ?? new List<string>();
            Fill(g, 588, 674, 720, 92, RowFill);
            // The heading counts every selected item, but only the first three are listed below
            // it.
            Text(g, (citation ? "SELECTED OFFENSES (" : "SELECTED CHARGES (") + selected.Count + ")  click to manage", 600, 682, 13, TextDim);
            for (int i = 0; i < selected.Count && i < 3; i++) Text(g, Shorten(selected[i], 80), 600, 706 + (i * 19), 12, TextMain);
            Text(g, "Notes: " + Shorten(Safe(s.ReportNarrative, "none"), 100), 588, 786, 12, TextMain);

            Button(g, "Notes", 588, 822, 168, RowHeight, false);
            // The middle button changes with the mode: evidence for citations, clearing for
            // arrests.
            Button(g, citation ? "RoadWatch Evidence" : "Clear Charges", 770, 822, 170, RowHeight, false);
            Button(g, citation ? "Submit Citation" : "Submit Arrest Report", 958, 822, 226, RowHeight, false);
        }

        /// <summary>
        /// CadController.GetClickedTabIndex: four 108-wide tabs from 564, 118 apart.
        /// </summary>
        private void DrawTabs(Graphics g, string[] names, string active)
        {
            // At most four tabs are drawn, 118 apart. The active one is matched ignoring case.
            for (int i = 0; i < names.Length && i < 4; i++) Button(g, names[i], 564 + (i * 118), 236, 108, 32, string.Equals(names[i], active, StringComparison.OrdinalIgnoreCase));
        }

        private void DrawContextNotes(Graphics g, CompuProCanvasState s, int x, int y)
        {
            List<OfficerNoteRecord> notes = s.ContextOfficerNotes ?? new List<OfficerNoteRecord>();
            // Up to three notes, 18 apart from the given point, each cut to 34 characters.
            for (int i = 0; i < notes.Count && i < 3; i++) Text(g, "Note: " + Shorten(notes[i].Note, 34), x, y + (i * 18), 11, TextDim);
        }

        #endregion

        #region Windows

        /// <summary>
        /// CadController.TryHandleReportSelectedWindowClick: the close X, eight group rows from
        /// 376 and the Close / Clear All buttons.
        /// </summary>
        private void DrawReportSelectionWindow(Graphics g, CompuProCanvasState s)
        {
            // The same mode rule as the report builder: anything but "Arrest" is a citation.
            bool citation = s.ReportBuilderMode != "Arrest";
            Fill(g, 728, 290, 700, 540, HeaderFill);
            Text(g, citation ? "SELECTED OFFENSES" : "SELECTED CHARGES", 748, 306, 16, Accent);
            Button(g, "X", 1384, 304, 30, 30, false);
            Text(g, "Click a line to remove one of it.", 748, 344, 12, TextDim);
            List<string> selected = s.ReportSelectedItems ?? new List<string>();
            // A negative scroll is treated as 0. With scroll 2 and five items, rows for indices
            // 2..4 are drawn.
            int scroll = Math.Max(0, s.ReportSelectionScroll);
            for (int i = 0; i < 8 && scroll + i < selected.Count; i++) Button(g, Shorten(selected[scroll + i], 70), 748, 376 + (i * 42), 654, 36, false);
            Button(g, "Close", 972, 776, 178, RowHeight, false);
            Button(g, "Clear All", 1167, 776, 220, RowHeight, false);
        }

        /// <summary>
        /// CadController.TryHandleLegalDetailWindowClick: the close X and the Close button.
        /// </summary>
        private void DrawLegalDetailWindow(Graphics g, CompuProCanvasState s)
        {
            // The panel spans 330..700. The five detail lines and the narrative fit above the
            // Close button at 648.
            Fill(g, 620, 330, 700, 370, HeaderFill);
            Text(g, Shorten(s.LegalDetailTitle, 50), 640, 342, 18, Accent);
            Button(g, "X", 1270, 346, 30, 30, false);
            Text(g, Shorten(s.LegalDetailSubtitle, 80), 640, 376, 12, TextDim);
            int y = 404;
            string[] lines = { s.LegalDetailFine, s.LegalDetailSentence, s.LegalDetailProbation, s.LegalDetailOutcome, s.LegalDetailSource };
            // y advances with i, leaving 534 after five lines (404 + 5 * 26), so the narrative
            // sits at 542.
            for (int i = 0; i < lines.Length; i++, y += 26) Text(g, Shorten(lines[i], 84), 640, y, 13, TextMain);
            Text(g, Shorten(s.LegalDetailNarrative, 84), 640, y + 8, 12, TextDim);
            Button(g, "Close", 1098, 648, 190, RowHeight, false);
        }

        private void DrawTextInput(Graphics g, CompuProCanvasState s)
        {
            Fill(g, 560, 388, 720, 150, HeaderFill);
            Text(g, Safe(s.TextInputTitle, "COMPUPRO INPUT"), 580, 400, 16, Accent);
            string value = s.TextInputValue ?? string.Empty;
            // The caret index is clamped to 0..length, so an out-of-range value puts the bar at
            // either end.
            int cursor = Math.Max(0, Math.Min(value.Length, s.TextInputCursorIndex));
            Fill(g, 580, 432, 680, 40, RowFill);
            // The bar is inserted before shortening, so it counts toward the 80-character limit.
            Text(g, Shorten(value.Insert(cursor, "|"), 80), 592, 442, 15, TextMain);
            Text(g, Shorten(s.TextInputHint, 110), 580, 486, 11, TextDim);
            Text(g, "ENTER save   ESC cancel", 580, 508, 11, TextDim);
        }

        /// <summary>
        /// The drag area of CadController.GetCadDisplayBoundsPixels and the cursor, which is in
        /// screen pixels and not moved with the display.
        /// </summary>
        private void DrawPlacement(Graphics g, CompuProCanvasState s)
        {
            // The frame is 1440x850 scaled. At scale 1 with CadDisplayX 960, left is 960 - 720 =
            // 240. With CadDisplayX 1800 it would be 1080, which is clamped to 1920 - 1440 = 480
            // so the frame stays on the canvas.
            int width = (int)Math.Round(1440f * _scale);
            int height = (int)Math.Round(850f * _scale);
            int left = Math.Max(0, Math.Min(Math.Max(0, VirtualWidth - width), s.CadDisplayX - width / 2));
            int top = Math.Max(0, Math.Min(Math.Max(0, VirtualHeight - height), s.CadDisplayY - height / 2));
            Color edge = Color.FromArgb(230, 255, 220, 90);
            // The four 3-pixel bars use FillPx directly, so they are not moved again by the anchor
            // and scale.
            FillPx(g, left, top, width, 3, edge);
            FillPx(g, left, top + height - 3, width, 3, edge);
            FillPx(g, left, top, 3, height, edge);
            FillPx(g, left + width - 3, top, 3, height, edge);
            // The label shows the stored position and scale, not the clamped values.
            TextPx(g, "MOVE COMPUPRO  " + s.CadDisplayX + "," + s.CadDisplayY + "  " + s.CadDisplayScale + "%", left + 12, top + 8, 14, edge);

            Color shadow = Color.FromArgb(220, 0, 0, 0);
            Color light = Color.FromArgb(248, 248, 252, 255);
            // Pass 0 draws the shadow shifted 2 pixels right and down, and pass 1 draws the light
            // shape on top. Five bars of shrinking height, each 3 pixels further right and down,
            // form the pointer.
            for (int i = 0; i < 2; i++)
            {
                float x = s.CursorX + (i == 0 ? 2 : 0);
                float y = s.CursorY + (i == 0 ? 2 : 0);
                Color c = i == 0 ? shadow : light;
                FillPx(g, x, y, 3, 22, c);
                FillPx(g, x + 3, y + 3, 3, 16, c);
                FillPx(g, x + 6, y + 6, 3, 11, c);
                FillPx(g, x + 9, y + 9, 3, 7, c);
                FillPx(g, x + 12, y + 12, 3, 4, c);
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// The same mapping as CadController.SetBounds: reference coordinates are scaled around
        /// (960,540) onto the display anchor and rounded to whole pixels.
        /// </summary>
        private void Pixels(int rawLeft, int rawTop, int rawWidth, int rawHeight, out int left, out int top, out int width, out int height)
        {
            // Example: scale 0.8 and anchor (1000,500) map the backdrop corner (240,86) to 1000 -
            // 576 = 424 and 500 - 363.2 = 137 after rounding, and its width 1440 to 1152. Width
            // and height never drop below 1.
            left = (int)Math.Round(_anchorX + ((rawLeft - 960f) * _scale));
            top = (int)Math.Round(_anchorY + ((rawTop - 540f) * _scale));
            width = Math.Max(1, (int)Math.Round(rawWidth * _scale));
            height = Math.Max(1, (int)Math.Round(rawHeight * _scale));
        }

        private void Fill(Graphics g, int x, int y, int w, int h, Color color)
        {
            // A reference box is mapped to rounded pixels, then stretched onto the parent by
            // FillPx.
            int left, top, width, height;
            Pixels(x, y, w, h, out left, out top, out width, out height);
            FillPx(g, left, top, width, height, color);
        }

        private void Text(Graphics g, string text, int x, int y, float size, Color color)
        {
            // Uses the same formula as Pixels but does not round, so text can sit up to half a
            // pixel off the rounded boxes.
            TextPx(g, text, _anchorX + ((x - 960f) * _scale), _anchorY + ((y - 540f) * _scale), size, color);
        }

        /// <summary>
        /// A box with its label inside the top-left corner, so the label's position is on the box
        /// its click handler tests.
        /// </summary>
        private void Button(Graphics g, string label, int x, int y, int w, int h, bool selected)
        {
            // A selected button gets the brighter fill, a 4-wide accent bar down its left edge and
            // a white label.
            Fill(g, x, y, w, h, selected ? SelectedFill : RowFill);
            if (selected) Fill(g, x, y, 4, h, Accent);
            // The label is offset by (h - 15) / 2 in integer steps, at least 2. That gives 9 for
            // height 34, 7 for 30 and 13 for 42.
            Text(g, label, x + 10, y + Math.Max(2, (h - 15) / 2), 14, selected ? Color.FromArgb(255, 255, 255, 255) : TextMain);
        }

        private void LabeledBox(Graphics g, string label, string value, int x, int y, int w, int h)
        {
            Fill(g, x, y, w, h, RowFill);
            // Labels start 10 in and values 200 in, both offset by (h - 14) / 2, which is 9 for
            // height 32 and 11 for 36.
            Text(g, label, x + 10, y + (h - 14) / 2, 13, TextDim);
            Text(g, Shorten(Safe(value, "-"), 60), x + 200, y + (h - 14) / 2, 13, TextMain);
        }

        private void Row(Graphics g, string label, string value, ref int y)
        {
            Row(g, label, value, ref y, TextMain);
        }

        /// <summary>
        /// The label is always at x 588 and the value at 760, so every Row-based block lines up in
        /// the same two columns whatever page it is on.
        /// </summary>
        private void Row(Graphics g, string label, string value, ref int y, Color valueColor)
        {
            Text(g, label, 588, y, 13, TextDim);
            Text(g, Shorten(Safe(value, "Unknown"), 60), 760, y, 13, valueColor);
            // Moving y by the caller's reference lets consecutive Row calls stack without explicit
            // positions.
            y += RowHeight;
        }

        private void FillPx(Graphics g, float x, float y, float w, float h, Color color)
        {
            // Takes mapped virtual coordinates, and ToScreen then stretches them onto the parent's
            // area.
            g.DrawRectangle(ToScreen(x, y, w, h), color);
        }

        private void TextPx(Graphics g, string text, float x, float y, float size, Color color)
        {
            RectangleF area = ParentArea();
            // The font shrinks with the display scale and with the smaller of the two stretch
            // factors, so text fits when the aspect differs. A 1280x720 parent gives 0.667, so
            // size 14 at scale 1 becomes about 9.33.
            float fontSize = size * _scale * Math.Min(area.Width / VirtualWidth, area.Height / VirtualHeight);
            // Blank text is drawn as a single space instead of being passed on empty.
            g.DrawText(Safe(text, " "), UiFont, fontSize, ToScreenPoint(x, y), color, area);
        }

        private RectangleF ParentArea()
        {
            // Without a parent the area is the virtual canvas, so ToScreen and ToScreenPoint map
            // each point to itself.
            return Parent == null ? new RectangleF(0f, 0f, VirtualWidth, VirtualHeight) : ((RawCanvasUI.Interfaces.ISpatial)Parent).Bounds;
        }

        private RectangleF ToScreen(float x, float y, float w, float h)
        {
            // A parent at (0,0) sized 2560x1440 gives factors of 1.333, so (240,86) lands at (320,
            // 114.67).
            RectangleF area = ParentArea();
            float sx = area.Width / VirtualWidth;
            float sy = area.Height / VirtualHeight;
            return new RectangleF(area.X + x * sx, area.Y + y * sy, w * sx, h * sy);
        }

        private PointF ToScreenPoint(float x, float y)
        {
            RectangleF area = ParentArea();
            return new PointF(area.X + x * (area.Width / VirtualWidth), area.Y + y * (area.Height / VirtualHeight));
        }

        #endregion

        /// <summary>
        /// The subject rule of CadController.IsSameSubject: both names present and equal once
        /// trimmed and with runs of spaces collapsed, ignoring case.
        /// </summary>
        private static bool IsSameSubject(string selected, string candidate)
        {
            // Both names are normalized the same way before comparing. Two names that differ only
            // in surrounding or repeated spaces, or in case, count as the same.
            string left = CollapseSpaces(selected);
            string right = CollapseSpaces(candidate);
            return left.Length > 0 && right.Length > 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static string CollapseSpaces(string value)
        {
            // Blank or whitespace-only input becomes empty, which IsSameSubject treats as no
            // match.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Trim();
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            return value;
        }

        private static KeyValuePair<DateTime, string> Entry(DateTime when, string text)
        {
            // Pairs a date with its text so calendar entries of different record types can share
            // one list.
            return new KeyValuePair<DateTime, string>(when, text);
        }

        private static bool Has(string text, string part)
        {
            // Ordinal, case-insensitive substring test. Callers pass a category already run
            // through Safe, so the text is never null.
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Date(DateTime value)
        {
            // MinValue is treated as an unset date and shown as "--/--". Other dates are shown in
            // local time as MM/dd.
            return value == DateTime.MinValue ? "--/--" : value.ToLocalTime().ToString("MM/dd");
        }

        private static string Safe(string value, string fallback)
        {
            // Whitespace-only values count as missing, just like null and empty.
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static string Shorten(string text, int maxLength)
        {
            // Blank input becomes an empty string, not a fallback. Wrap with Safe first when a
            // placeholder is wanted.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Longer text keeps maxLength - 3 characters plus "...", so the result is exactly
            // maxLength. For example, 40 characters with a limit of 30 become 27 + "...". Every
            // caller passes a limit of at least 10.
            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + "...";
        }
    }
}
