/*
 * Draws the paused computer screen's right-hand detail area, its alert rail and a bottom context
 * strip, and builds the list rows for priors, citation offenses and arrest charges. The detail
 * panel picks a branch from the selected tab name and stacks rows by passing one y value by ref,
 * so each row lands below the previous one. Alert cards are drawn and hit-tested from the same
 * fixed coordinates and the same cap of six, so layout and click handling must change together.
 * Action rows carry a "Kind:index" string. The PauseOpen and PauseAdd handlers turn that index
 * back into a record by re-running the same query with the same limit or search text. Clicks,
 * additions and clears report back through _lastCadStatus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Renders the tab title, the records name, an optional hint box for the highlighted row,
        /// then one block of detail lines for the selected tab. Both the tab index and the row
        /// index go through Clamp with the array or list bounds before indexing. An empty rows list
        /// gives no selected row and no hint box.
        /// </summary>
        private void DrawPauseComputerDetails(List<PauseComputerRow> rows)
        {
            var palette = GetCurrentPalette();
            var currentTab = PauseComputerTabs[Clamp(_pauseComputerTabIndex, 0, PauseComputerTabs.Length - 1)];

            DrawPauseTextPx(currentTab, 764, 204, 0.285f, palette.AccentR, palette.AccentG, palette.AccentB, 248, false);
            DrawPauseTextPx(GetActiveRecordsName(), 1156, 206, 0.215f, 230, 238, 246, 230, false);

            // With rows.Count == 0 no index is taken at all, so the hint box below is skipped
            // instead of reading rows[0].
            PauseComputerRow selectedRow = rows.Count > 0 ? rows[Clamp(_pauseComputerRowIndex, 0, rows.Count - 1)] : null;
            if (selectedRow != null && !string.IsNullOrWhiteSpace(selectedRow.Hint))
            {
                // The box is given its centre: x = 1054 with width 580 spans 764 to 1344, the same
                // column as the detail lines (764 + 580 / 2 = 1054).
                DrawPauseRectPx(1054, 268, 580, 44, palette.PanelR, palette.PanelG, palette.PanelB, 224);
                DrawPauseTextPx(Shorten(selectedRow.Hint, 92), 766, 257, 0.205f, 222, 232, 240, 232, false);
            }

            // First detail row starts at 314. Each DrawPauseDetailLine advances y by 65, and the
            // dashboard status cards advance it by 92.
            int y = 314;
            // Computed the same way as currentTab above, so both names hold the same tab string.
            // The branches compare it case-sensitively against exact uppercase names.
            string selectedTab = PauseComputerTabs[Clamp(_pauseComputerTabIndex, 0, PauseComputerTabs.Length - 1)];

            if (selectedTab == "DASHBOARD")
            {
                DrawPauseComputerStatusCards(ref y);
                DrawPauseDetailLine("Officer", GetPauseOfficerIdentityLine(), SafePauseValue(_context.Config.PatrolLinkCad.CadAgencyTitle, "Agency profile"), ref y);
                DrawPauseDetailLine("Traffic Stop", GetTrafficStopPauseSummary(), "Current pullover workspace", ref y);
                DrawPauseDetailLine("Current Vehicle", GetPauseVehicleSummaryLine(), "Selected vehicle / plate", ref y);
                DrawPauseDetailLine("Current Person", GetPausePersonSummaryLine(), "Selected subject", ref y);
                DrawPauseDetailLine("ALPR / RoadWatch", GetPauseAlertCountText(), "Recent alert cards", ref y);
                DrawPauseDetailLine("Last Action", SafePauseValue(_lastCadStatus, "Ready"), "CompuPro runtime status", ref y);
            }
            else if (selectedTab == "VEHICLE RECORDS")
            {
                var vehicle = GetVehicleLookupRecord();
                DrawPauseDetailLine("Model", SafePauseValue(vehicle.Model, "Unknown"), "Vehicle model", ref y);
                DrawPauseDetailLine("Plate", SafePauseValue(vehicle.Plate, "Unknown"), "License plate", ref y);
                DrawPauseDetailLine("Owner Name", SafePauseValue(vehicle.OwnerName, "Unknown"), "Linked owner record", ref y);
                DrawPauseDetailLine("Registration Status", SafePauseValue(vehicle.RegistrationStatus, "Unknown"), SafePauseValue(vehicle.RegistrationExpiration, "No expiration"), ref y);
                DrawPauseDetailLine("Insurance Status", SafePauseValue(vehicle.InsuranceStatus, "Unknown"), SafePauseValue(vehicle.InsuranceExpiration, "No expiration"), ref y);
                DrawPauseDetailLine("VIN / Flags", SafePauseValue(vehicle.Vin, "Unknown VIN"), SafePauseValue(vehicle.Flags, "Clear"), ref y);
                DrawPauseDetailLine("Notes", SafePauseValue(vehicle.Notes, "No additional notes"), "Provider notes", ref y);
            }
            else if (selectedTab == "PED RECORDS")
            {
                DrawPausePedRecordDetailsPanel(ref y);
            }
            else if (selectedTab == "FIREARM RECORDS")
            {
                var firearm = GetFirearmLookupRecord();
                DrawPauseDetailLine("Serial", SafePauseValue(firearm.SerialNumber, "Unknown"), "Firearm serial", ref y);
                // Nested fallback: the model name if present, otherwise the weapon type, otherwise
                // "Unknown".
                DrawPauseDetailLine("Weapon", SafePauseValue(firearm.ModelName, SafePauseValue(firearm.WeaponType, "Unknown")), "Weapon type/model", ref y);
                DrawPauseDetailLine("Registered Owner", SafePauseValue(firearm.RegisteredOwner, "Unknown"), SafePauseValue(firearm.OwnerDob, "No DOB"), ref y);
                DrawPauseDetailLine("Status", SafePauseValue(firearm.Status, "Unknown"), "Permit: " + SafePauseValue(firearm.PermitStatus, "Unknown"), ref y);
                DrawPauseDetailLine("Found Context", SafePauseValue(firearm.FoundOnPerson, "No person") + " / " + SafePauseValue(firearm.FoundInVehiclePlate, "No vehicle"), "Search context", ref y);
                DrawPauseDetailLine("Notes", SafePauseValue(firearm.Notes, "No notes"), "Provider notes", ref y);
            }
            else if (selectedTab == "REPORTS")
            {
                DrawPauseDetailLine("Citation Person", GetPausePersonSummaryLine(), "Selected citation subject", ref y);
                DrawPauseDetailLine("Citation Vehicle", GetPauseVehicleSummaryLine(), "Selected vehicle context", ref y);
                DrawPauseDetailLine("Selected Offenses", _citationSelectedOffenses.Count.ToString(), string.IsNullOrWhiteSpace(_citationNotes) ? "No citation notes" : Shorten(_citationNotes, 80), ref y);
                DrawPauseDetailLine("Selected Charges", _arrestSelectedCharges.Count.ToString(), string.IsNullOrWhiteSpace(_arrestNotes) ? "No arrest narrative" : Shorten(_arrestNotes, 80), ref y);
                // The array lists _activeCourtTab first with "Pending" after it, as the value to
                // show when no court tab is active.
                DrawPauseDetailLine("Court View", FirstNonEmpty(new[] { _activeCourtTab, "Pending" }), "Court/case data uses existing CompuPro backend", ref y);
                DrawPauseDetailLine("Seized Evidence", GetPauseEvidenceCountText(), "Evidence can be attached to reports/cases", ref y);
            }
            else if (selectedTab == "TRAFFIC STOP")
            {
                // Refreshes the stop session fields before the lines below read
                // _trafficStopSessionVehicleName and _trafficStopSessionPlate, so they show the
                // current stop rather than stale values.
                RefreshTrafficStopSessionContext();
                DrawPauseDetailLine("Stop Status", GetTrafficStopPauseSummary(), "Current pullover workspace", ref y);
                DrawPauseDetailLine("Vehicle", SafePauseValue(_trafficStopSessionVehicleName, "Unknown vehicle"), SafePauseValue(_trafficStopSessionPlate, "No plate"), ref y);
                DrawPauseDetailLine("Subject", GetTrafficStopSubjectNameForPause(), "Stays ID pending until actually identified", ref y);
                DrawPauseDetailLine("Evidence", GetPauseEvidenceCountText(), "Seized evidence linked to stop/person/plate", ref y);
                DrawPauseDetailLine("Reports", _citationSelectedOffenses.Count.ToString() + " citation / " + _arrestSelectedCharges.Count.ToString() + " arrest", "Selected report items", ref y);
            }
            else
            {
                // Any tab not matched above falls through to this block of fixed system and
                // settings lines.
                DrawPauseDetailLine("Display Mode", "Pause", "Controlled only by settings.ini", ref y);
                DrawPauseDetailLine("Color Palette", NormalizeCadPaletteName(_context.Config.PatrolLinkCad.CadColorPalette), "Shared with Live CompuPro. Select the palette row on the left to cycle.", ref y);
                DrawPauseDetailLine("Agency", SafePauseValue(_context.Config.PatrolLinkCad.CadAgencyTitle, "Agency"), SafePauseValue(_context.Config.PatrolLinkCad.OfficerDepartment, "Department"), ref y);
                DrawPauseDetailLine("Officer", GetPauseOfficerIdentityLine(), "Badge/rank/callsign profile is shared with Live CompuPro", ref y);
                DrawPauseDetailLine("RawCanvasUI", "Disabled", "Pause mode uses the CompuPro scripted computer shell", ref y);
                DrawPauseDetailLine("Game Input", "Locked", "Patrol/game hotkeys blocked while open", ref y);
                DrawPauseDetailLine("Close", "Backspace / Delete", "Return to patrol", ref y);
            }
        }
        /// <summary>
        /// Lays out four cards in one row starting at x = 760 with a 14 px gap: 760 to 882, 896 to
        /// 1050, 1064 to 1168 and 1182 to 1298. Then it moves the shared y down by 92 so the first
        /// detail line clears the 60 px card height.
        /// </summary>
        private void DrawPauseComputerStatusCards(ref int y)
        {
            int x = 760;
            int cardY = y;
            int cardW = 122;
            int gap = 14;

            DrawPauseMiniCard(x, cardY, cardW, "STATUS", "ONLINE", 110, 235, 130);
            // The second card's x is 760 + 122 + 14 = 896. The later offsets 168 and 286 are this
            // card's width plus the gap, and then the third card's width and gap added on top.
            DrawPauseMiniCard(x + cardW + gap, cardY, 154, "RECORDS", Shorten(GetActiveRecordsName(), 14), 238, 238, 238);
            DrawPauseMiniCard(x + cardW + gap + 168, cardY, 104, "ALPR", GetPauseAlertCountText(), 245, 205, 95);
            DrawPauseMiniCard(x + cardW + gap + 286, cardY, 116, "MODE", "PAUSE", 110, 205, 255);

            y += 92;
        }
        /// <summary>
        /// Draws a panel box 60 px tall, a 2 px accent bar on its top edge, a small label and a
        /// value trimmed to 22 characters. Rectangles are given centre points (x + w / 2), while
        /// text is given its left edge.
        /// </summary>
        private void DrawPauseMiniCard(int x, int y, int w, string label, string value, int valueR, int valueG, int valueB)
        {
            var palette = GetCurrentPalette();
            DrawPauseRectPx(x + w / 2, y + 30, w, 60, palette.PanelR, palette.PanelG, palette.PanelB, 232);
            DrawPauseRectPx(x + w / 2, y, w, 2, palette.AccentR, palette.AccentG, palette.AccentB, 155);
            DrawPauseTextPx(label, x + 10, y + 10, 0.19f, 110, 205, 255, 238, false);
            DrawPauseTextPx(Shorten(value, 22), x + 10, y + 31, 0.220f, valueR, valueG, valueB, 248, false);
        }
        private void DrawPauseComputerAlertRail()
        {
            // Pause Menu ALPR / RoadWatch rail.
            var palette = GetCurrentPalette();

            // The rail's left edge comes from PauseComputerAlertRailX, but the CLEAR button and
            // the empty-state box below use absolute x values, so moving the rail means moving
            // those too.
            DrawPauseTextPx("ALPR / ROADWATCH", PauseComputerAlertRailX + 14, 204, 0.23f, palette.AccentR, palette.AccentG, palette.AccentB, 248, false);

            List<AlprHitRecord> alerts = GetCadAlprAlerts();
            int alertCount = alerts == null ? 0 : alerts.Count;
            // Singular text only for exactly one hit; zero gives "0 STORED HITS".
            string countText = alertCount == 1 ? "1 STORED HIT" : alertCount.ToString() + " STORED HITS";
            DrawPauseTextPx(countText, PauseComputerAlertRailX + 14, 248, 0.188f, 226, 235, 244, 230, false);

            // Same origin as the CLEAR hit test in TryHandlePauseAlertRailMouseClick. The box
            // centred at (1586, 259), 60 by 22, covers 1556 to 1616 and 248 to 270, which is
            // exactly the clickable area.
            int clearX = 1556;
            int clearY = 248;
            DrawPauseRectPx(clearX + 30, clearY + 11, 60, 22, palette.SelectedR, palette.SelectedG, palette.SelectedB, 216);
            DrawPauseTextPx("CLEAR", clearX + 30, clearY + 5, 0.165f, palette.AccentTextR, palette.AccentTextG, palette.AccentTextB, 240, true);

            if (alerts == null || alerts.Count == 0)
            {
                DrawPauseRectPx(1508, 342, 212, 80, palette.SidebarR, palette.SidebarG, palette.SidebarB, 218);
                DrawPauseTextPx("NO ACTIVE HITS", 1508, 323, 0.208f, 228, 236, 244, 232, true);
                DrawPauseTextPx("ALPR and Plate Reader alerts", 1508, 348, 0.162f, 188, 202, 216, 220, true);
                DrawPauseTextPx("will appear here.", 1508, 368, 0.162f, 188, 202, 216, 220, true);
                return;
            }

            // At most six cards are drawn. With a 78 px step starting at 282, the sixth card
            // (index 5) sits at 672 and ends at 740, just above the "+N more" line at 768.
            int drawCount = Math.Min(alerts.Count, 6);
            for (int i = 0; i < drawCount; i++)
            {
                DrawPauseAlertRailCard(alerts[i], i);
            }

            if (alerts.Count > drawCount)
            {
                DrawPauseTextPx("+" + (alerts.Count - drawCount).ToString() + " more", 1404, 768, 0.174f, 222, 230, 238, 226, false);
            }
        }
        /// <summary>
        /// Places card number index at y = 282 + index * 78 with height 68, leaving a 10 px gap
        /// between cards. A null hit draws nothing but still leaves its slot empty. The card is
        /// highlighted when its plate matches the active lookup hit's plate, ignoring case. A 7 px
        /// strip on the left uses the status colour.
        /// </summary>
        private void DrawPauseAlertRailCard(AlprHitRecord hit, int index)
        {
            if (hit == null)
            {
                return;
            }

            var palette = GetCurrentPalette();
            int x = PauseComputerAlertRailX + 12;
            int y = 282 + index * 78;
            int w = PauseComputerAlertRailW - 24;
            int h = 68;
            int centerX = x + w / 2;
            int centerY = y + h / 2;
            Color statusColor = GetAlprStatusColor(hit.ReturnStatus);
            bool selected = _activeVehicleLookupHit != null && string.Equals(_activeVehicleLookupHit.Plate, hit.Plate, StringComparison.OrdinalIgnoreCase);

            DrawPauseRectPx(centerX, centerY, w, h, selected ? palette.SelectedR : palette.SidebarR, selected ? palette.SelectedG : palette.SidebarG, selected ? palette.SelectedB : palette.SidebarB, selected ? 230 : 218);
            DrawPauseRectPx(x + 4, centerY, 7, h - 8, statusColor.R, statusColor.G, statusColor.B, 238);
            DrawPauseTextPx(Shorten(SafePauseValue(hit.Plate, "UNKNOWN"), 10), x + 16, y + 8, 0.245f, 246, 248, 250, 245, false);
            DrawPauseTextPx(Shorten(SafePauseValue(hit.ReturnStatus, "ALPR Alert"), 20), x + 16, y + 32, 0.173f, statusColor.R, statusColor.G, statusColor.B, 240, false);
            DrawPauseTextPx(Shorten(GetVehicleDisplayName(hit), 18), x + 16, y + 50, 0.154f, 204, 214, 224, 220, false);

            // The close box is drawn 36 by 22, centred at (closeX + 18, closeY + 10). The click
            // test uses a 36 by 28 area from (closeX, closeY), slightly taller than what is drawn.
            int closeX = x + w - 46;
            int closeY = y + 6;
            DrawPauseRectPx(closeX + 18, closeY + 10, 36, 22, palette.PanelR, palette.PanelG, palette.PanelB, 230);
            DrawPauseTextPx("X", closeX + 18, closeY + 4, 0.172f, 255, 150, 130, 240, true);
        }
        /// <summary>
        /// Returns false only when the click is outside the rail, letting other handlers try it.
        /// Any click inside the rail returns true, even on empty space, so the rail swallows it.
        /// The CLEAR button is checked first, then each card's close box before its body, so
        /// clicking X clears a hit instead of opening it.
        /// </summary>
        private bool TryHandlePauseAlertRailMouseClick(int mouseX, int mouseY)
        {
            if (!IsPointInside(mouseX, mouseY, PauseComputerAlertRailX, PauseComputerAlertRailY, PauseComputerAlertRailW, PauseComputerAlertRailH))
            {
                return false;
            }

            List<AlprHitRecord> alerts = GetCadAlprAlerts();
            // A null alert list still counts as handled, because the click was inside the rail.
            if (alerts == null)
            {
                return true;
            }

            int clearX = 1556;
            int clearY = 248;
            // The CLEAR area only responds when there is at least one hit, matching a button that
            // has nothing to do on an empty rail.
            if (alerts.Count > 0 && IsPointInside(mouseX, mouseY, clearX, clearY, 60, 22))
            {
                for (int i = 0; i < alerts.Count; i++)
                {
                    ClearAlprAlert(alerts[i]);
                }

                _lastCadStatus = "All Pause ALPR/RoadWatch hits cleared.";
                return true;
            }

            // Recomputes the same geometry and six-card cap as DrawPauseAlertRailCard. Any layout
            // change there must be mirrored here, or clicks land on the wrong card.
            int drawCount = Math.Min(alerts.Count, 6);
            for (int i = 0; i < drawCount; i++)
            {
                AlprHitRecord hit = alerts[i];
                int x = PauseComputerAlertRailX + 12;
                int y = 282 + i * 78;
                int w = PauseComputerAlertRailW - 24;
                int h = 68;
                int closeX = x + w - 46;
                int closeY = y + 6;

                if (IsPointInside(mouseX, mouseY, closeX, closeY, 36, 28))
                {
                    ClearAlprAlert(hit);
                    _lastCadStatus = "Pause ALPR hit cleared.";
                    return true;
                }

                if (IsPointInside(mouseX, mouseY, x, y, w, h))
                {
                    // Opens the vehicle lookup for the hit, then switches to tab index 2 so the
                    // lookup is shown.
                    OpenVehicleLookupFromHit(hit);
                    SetPauseComputerTab(2);
                    _lastCadStatus = "Pause ALPR hit opened: " + SafePauseValue(hit.Plate, "UNKNOWN") + ".";
                    return true;
                }
            }

            return true;
        }
        /// <summary>
        /// Shortens the long record tab names to one word for display, ignoring case. Any other
        /// value, including null, is returned unchanged.
        /// </summary>
        private static string GetPauseTabDisplayName(string tab)
        {
            if (string.Equals(tab, "PED RECORDS", StringComparison.OrdinalIgnoreCase)) return "PED";
            if (string.Equals(tab, "VEHICLE RECORDS", StringComparison.OrdinalIgnoreCase)) return "VEHICLE";
            if (string.Equals(tab, "FIREARM RECORDS", StringComparison.OrdinalIgnoreCase)) return "FIREARM";
            if (string.Equals(tab, "TRAFFIC STOP", StringComparison.OrdinalIgnoreCase)) return "STOP";
            return tab;
        }
        /// <summary>
        /// Draws a bar at y = 830 across x 286 to 1628; its centre is 286 + 1342 / 2 = 957. Three
        /// summaries sit on it at fixed x offsets 208, 570 and 930, each trimmed so it does not run
        /// into the next.
        /// </summary>
        private void DrawPauseComputerContextStrip()
        {
            var palette = GetCurrentPalette();
            int x = 286;
            int y = 830;
            int w = 1342;

            DrawPauseRectPx(x + w / 2, y + 15, w, 30, palette.PanelR, palette.PanelG, palette.PanelB, 232);
            DrawPauseTextPx("SELECTED CONTEXT", x + 14, y + 7, 0.188f, 110, 205, 255, 235, false);
            DrawPauseTextPx("Vehicle: " + Shorten(GetPauseVehicleSummaryLine(), 42), x + 208, y + 7, 0.188f, 238, 238, 238, 235, false);
            DrawPauseTextPx("Person: " + Shorten(GetPausePersonSummaryLine(), 42), x + 570, y + 7, 0.188f, 238, 238, 238, 235, false);
            DrawPauseTextPx("Evidence: " + Shorten(GetPauseEvidenceCountText(), 22), x + 930, y + 7, 0.188f, 238, 238, 238, 235, false);
        }
        /// <summary>
        /// Counts seized evidence for the current stop's subject name and plate, with a limit of
        /// 99. With no resolved subject the name passed is an empty string. A null result reads "0
        /// item(s)", and any exception reads "Unavailable" so a failing data store cannot break the
        /// draw loop.
        /// </summary>
        private string GetPauseEvidenceCountText()
        {
            try
            {
                string subjectName = string.Empty;
                CompuProPedRecord subject = ResolveTrafficStopSessionSubjectRecord();
                if (subject != null)
                {
                    subjectName = subject.FullName;
                }

                List<SeizedEvidenceRecord> records = _context.DataStore.GetSeizedEvidenceForContext(subjectName, _trafficStopSessionPlate, 99);
                return records == null ? "0 item(s)" : records.Count.ToString() + " item(s)";
            }
            catch
            {
                return "Unavailable";
            }
        }
        /// <summary>
        /// Draws one row 58 px tall at x = 764 with a 6 px accent bar on the left edge. The label
        /// and detail are drawn in fixed colours. The value is trimmed to 46 characters and
        /// coloured by GetPauseStatusColor from its own text. The shared y then advances by 65 (58
        /// plus a 7 px gap).
        /// </summary>
        private void DrawPauseDetailLine(string label, string value, string detail, ref int y)
        {
            var palette = GetCurrentPalette();
            int statusR;
            int statusG;
            int statusB;
            GetPauseStatusColor(value, out statusR, out statusG, out statusB);

            int x = 764;
            int w = 580;
            int h = 58;

            DrawPauseRectPx(x + w / 2, y + h / 2, w, h, palette.PanelR, palette.PanelG, palette.PanelB, 216);
            DrawPauseRectPx(x + 3, y + 29, 6, 48, palette.AccentR, palette.AccentG, palette.AccentB, 130);
            DrawPauseTextPx(label, x + 16, y + 10, 0.212f, 106, 202, 255, 238, false);
            DrawPauseTextPx(Shorten(value, 46), x + 190, y + 8, 0.292f, statusR, statusG, statusB, 248, false);
            DrawPauseTextPx(Shorten(detail, 86), x + 16, y + 34, 0.188f, 230, 230, 230, 220, false);
            y += h + 7;
        }
        /// <summary>
        /// Picks a colour by substring tests that ignore case. The default is off-white (245, 245,
        /// 245). Green is checked first, then red, then amber, so a value matching several groups
        /// takes the earliest: "Clear / warrant" is green. A null value is treated as empty and
        /// stays off-white.
        /// </summary>
        private void GetPauseStatusColor(string value, out int r, out int g, out int b)
        {
            r = 245;
            g = 245;
            b = 245;
            string text = value ?? string.Empty;

            // "valid" alone would also match "invalid", so the second test excludes it. "Invalid"
            // therefore skips green and falls through to the red branch, while "Valid" stays
            // green.
            if ((text.IndexOf("valid", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) < 0) ||
                text.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("online", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                r = 110;
                g = 235;
                b = 130;
            }
            else if (text.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("suspended", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("revoked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("warrant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("stolen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("wanted", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                r = 255;
                g = 120;
                b = 95;
            }
            else if (text.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     text.IndexOf("pending", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                r = 245;
                g = 205;
                b = 95;
            }
        }
        /// <summary>
        /// Builds "N citation(s) / N arrest(s) / N background" for the looked-up person. It counts
        /// matches among the 50 most recent citations and arrest reports via IsSameSubject, plus
        /// the local history entries. Placeholder names return "No person selected" before any
        /// query. Any exception returns a fixed message instead of propagating.
        /// </summary>
        private string GetPausePriorsSummaryLine()
        {
            try
            {
                CompuProPedRecord ped = GetPedLookupRecord();
                string subject = ped == null ? string.Empty : ped.FullName;
                if (string.IsNullOrWhiteSpace(subject) || subject.Equals("No person selected", StringComparison.OrdinalIgnoreCase) || subject.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    return "No person selected";
                }

                int citationCount = 0;
                int arrestCount = 0;
                int historyCount = 0;

                // Without a context or data store the citation and arrest counts stay 0, but
                // history is still counted below.
                if (_context != null && _context.DataStore != null)
                {
                    List<CitationRecord> citations = _context.DataStore.GetRecentCitations(50);
                    for (int i = 0; i < citations.Count; i++)
                    {
                        var citation = citations[i];
                        if (citation != null && IsSameSubject(subject, citation.PersonName))
                        {
                            citationCount++;
                        }
                    }

                    List<ArrestReportRecord> arrests = _context.DataStore.GetRecentArrestReports(50);
                    for (int i = 0; i < arrests.Count; i++)
                    {
                        var arrest = arrests[i];
                        if (arrest != null && IsSameSubject(subject, arrest.PersonName))
                        {
                            arrestCount++;
                        }
                    }
                }

                string warningDetails;
                List<LocalPersonHistoryEntry> entries = BuildDisplayLocalPersonHistoryEntries(ped, out warningDetails);
                historyCount = entries == null ? 0 : entries.Count;

                return citationCount.ToString() + " citation(s) / " + arrestCount.ToString() + " arrest(s) / " + historyCount.ToString() + " background";
            }
            catch
            {
                return "Prior history unavailable";
            }
        }
        /// <summary>
        /// Appends priors rows for the looked-up person, sharing one counter across citations,
        /// arrests and history. Earlier sections can use up the whole max: with max = 5 and 5
        /// matching citations, no arrest or history rows are added. The headers are added
        /// regardless of the counter, and any exception adds a single "Unavailable" row.
        /// </summary>
        private void AddPausePriorRows(List<PauseComputerRow> rows, int max)
        {
            if (rows == null) return;
            int total = 0;

            CompuProPedRecord ped = GetPedLookupRecord();
            string subject = ped == null ? string.Empty : ped.FullName;
            if (string.IsNullOrWhiteSpace(subject) || subject.Equals("No person selected", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add(PauseInfo("Priors", "No subject", "Search or ID a person first."));
                return;
            }

            try
            {
                rows.Add(PauseHeader("FILED CITATIONS / ARRESTS"));

                if (_context != null && _context.DataStore != null)
                {
                    // The limit 40 must match PauseOpenCitationDetailByIndex, because the action
                    // string stores i, the position in this 40-item list, not a count of matching
                    // rows.
                    List<CitationRecord> citations = _context.DataStore.GetRecentCitations(40);
                    for (int i = 0; i < citations.Count && total < max; i++)
                    {
                        var citation = citations[i];
                        if (citation == null || !IsSameSubject(subject, citation.PersonName))
                        {
                            continue;
                        }

                        // The index i skips non-matching citations. If only the citation at
                        // position 7 matches, the row carries "PriorCitation:7", which the open
                        // handler reads back as citations[7].
                        rows.Add(PauseAction("Citation", FirstNonEmpty(new[] { citation.Offense, "Citation" }) + " / " + FormatShortDate(citation.CreatedUtc), "PriorCitation:" + i.ToString(), "Open the same citation detail overlay used by Live CompuPro."));
                        total++;
                    }

                    // Same pairing as above: 40 here must equal the count re-queried in
                    // PauseOpenArrestDetailByIndex.
                    List<ArrestReportRecord> arrests = _context.DataStore.GetRecentArrestReports(40);
                    for (int i = 0; i < arrests.Count && total < max; i++)
                    {
                        var arrest = arrests[i];
                        if (arrest == null || !IsSameSubject(subject, arrest.PersonName))
                        {
                            continue;
                        }

                        rows.Add(PauseAction("Arrest", FirstNonEmpty(new[] { arrest.Charge, "Arrest" }) + " / " + FormatShortDate(arrest.CreatedUtc), "PriorArrest:" + i.ToString(), "Open the same arrest detail overlay used by Live CompuPro."));
                        total++;
                    }
                }

                rows.Add(PauseHeader("BACKGROUND / WARRANT HISTORY"));
                string warningDetails;
                List<LocalPersonHistoryEntry> entries = BuildDisplayLocalPersonHistoryEntries(ped, out warningDetails);
                if (entries != null)
                {
                    for (int i = 0; i < entries.Count && total < max; i++)
                    {
                        var entry = entries[i];
                        if (entry == null)
                        {
                            continue;
                        }

                        // History rows store the index into the list from
                        // BuildDisplayLocalPersonHistoryEntries.
                        // PauseOpenLocalHistoryDetailByIndex rebuilds that list for the current
                        // person to resolve it.
                        rows.Add(PauseAction(FirstNonEmpty(new[] { entry.Category, "Background" }), FirstNonEmpty(new[] { entry.Title, "Prior" }) + " / " + FormatShortDate(entry.EventUtc), "PriorHistory:" + i.ToString(), "Open the same local prior/warrant detail used by Live CompuPro."));
                        total++;
                    }
                }

                if (total == 0)
                {
                    // Shows the warning text from the history build when there is one. Otherwise
                    // it shows the generic "No local prior history" text.
                    rows.Add(PauseInfo("Priors", "None found", FirstNonEmpty(new[] { warningDetails, "No local prior history for this subject." })));
                }
            }
            catch
            {
                rows.Add(PauseInfo("Priors", "Unavailable", "CompuPro could not load prior history."));
            }
        }
        /// <summary>
        /// Lists up to three staged offenses, then the search results for _citationReportSearch
        /// capped at max. Each result row stores its index in the search results, which
        /// PauseAddCitationResultByIndex resolves by running the same search again. An empty search
        /// or no matches adds one info row and stops.
        /// </summary>
        private void AddPauseCitationResultRows(List<PauseComputerRow> rows, int max)
        {
            if (rows == null) return;

            if (_citationSelectedOffenses.Count > 0)
            {
                rows.Add(PauseHeader("SELECTED CITATION OFFENSES"));
                for (int i = 0; i < _citationSelectedOffenses.Count && i < 3; i++)
                {
                    OffenseDefinition offense = _citationSelectedOffenses[i];
                    if (offense == null) continue;
                    // Fine text: a fine of 250 shows "$250", while 0 or a negative fine shows
                    // "Court discretion".
                    rows.Add(PauseInfo("Selected", FirstNonEmpty(new[] { offense.Name, "Offense" }), "Fine: " + (offense.Fine > 0 ? "$" + offense.Fine.ToString() : "Court discretion")));
                }
            }

            if (string.IsNullOrWhiteSpace(_citationReportSearch))
            {
                rows.Add(PauseInfo("Citation Search", "Empty", "Use Search Citation Offenses to show selectable offenses."));
                return;
            }

            List<OffenseDefinition> offenses = GetCitationSearchResults(_citationReportSearch);
            if (offenses == null || offenses.Count == 0)
            {
                rows.Add(PauseInfo("Citation Results", "No match", "Try another offense keyword."));
                return;
            }

            rows.Add(PauseHeader("CITATION SEARCH RESULTS"));
            for (int i = 0; i < offenses.Count && i < max; i++)
            {
                OffenseDefinition offense = offenses[i];
                if (offense == null) continue;
                rows.Add(PauseAction("Add Offense", FirstNonEmpty(new[] { offense.Name, "Offense" }), "AddCitationResult:" + i.ToString(), "Add this offense to the staged citation."));
            }
        }
        /// <summary>
        /// Mirrors the citation rows for arrest charges: up to three staged charges, then results
        /// of _arrestReportSearch capped at max. The stored index is resolved later by
        /// PauseAddArrestResultByIndex re-running the same search.
        /// </summary>
        private void AddPauseArrestResultRows(List<PauseComputerRow> rows, int max)
        {
            if (rows == null) return;

            if (_arrestSelectedCharges.Count > 0)
            {
                rows.Add(PauseHeader("SELECTED ARREST CHARGES"));
                for (int i = 0; i < _arrestSelectedCharges.Count && i < 3; i++)
                {
                    ChargeDefinition charge = _arrestSelectedCharges[i];
                    if (charge == null) continue;
                    rows.Add(PauseInfo("Selected", FirstNonEmpty(new[] { charge.Name, "Charge" }), "Fine: " + (charge.Fine > 0 ? "$" + charge.Fine.ToString() : "Court discretion")));
                }
            }

            if (string.IsNullOrWhiteSpace(_arrestReportSearch))
            {
                rows.Add(PauseInfo("Arrest Search", "Empty", "Use Search Arrest Charges to show selectable charges."));
                return;
            }

            List<ChargeDefinition> charges = GetArrestSearchResults(_arrestReportSearch);
            if (charges == null || charges.Count == 0)
            {
                rows.Add(PauseInfo("Arrest Results", "No match", "Try another charge keyword."));
                return;
            }

            rows.Add(PauseHeader("ARREST SEARCH RESULTS"));
            for (int i = 0; i < charges.Count && i < max; i++)
            {
                ChargeDefinition charge = charges[i];
                if (charge == null) continue;
                rows.Add(PauseAction("Add Charge", FirstNonEmpty(new[] { charge.Name, "Charge" }), "AddArrestResult:" + i.ToString(), "Add this charge to the staged arrest report."));
            }
        }
        /// <summary>
        /// Turns the number after "PriorCitation:" back into a record by re-reading the 40 most
        /// recent citations and indexing into that list. A non-numeric text, missing data store or
        /// out-of-range index returns without doing anything.
        /// </summary>
        private void PauseOpenCitationDetailByIndex(string indexText)
        {
            int index;
            if (!int.TryParse(indexText, out index) || _context == null || _context.DataStore == null) return;
            List<CitationRecord> citations = _context.DataStore.GetRecentCitations(40);
            if (citations == null || index < 0 || index >= citations.Count) return;
            OpenCitationDetail(citations[index]);
        }
        private void PauseOpenArrestDetailByIndex(string indexText)
        {
            int index;
            if (!int.TryParse(indexText, out index) || _context == null || _context.DataStore == null) return;
            List<ArrestReportRecord> arrests = _context.DataStore.GetRecentArrestReports(40);
            if (arrests == null || index < 0 || index >= arrests.Count) return;
            OpenArrestDetail(arrests[index]);
        }
        /// <summary>
        /// Rebuilds the history list for whoever is looked up now and opens the entry at the parsed
        /// index. A bad or out-of-range index does nothing.
        /// </summary>
        private void PauseOpenLocalHistoryDetailByIndex(string indexText)
        {
            int index;
            if (!int.TryParse(indexText, out index)) return;
            CompuProPedRecord ped = GetPedLookupRecord();
            string warning;
            List<LocalPersonHistoryEntry> entries = BuildDisplayLocalPersonHistoryEntries(ped, out warning);
            if (entries == null || index < 0 || index >= entries.Count) return;
            OpenLocalHistoryDetail(entries[index]);
        }
        /// <summary>
        /// Re-runs the citation search with the current _citationReportSearch, so the index only
        /// means the row that was shown while the search text is unchanged. There is no duplicate
        /// check: adding the same row twice stages the offense twice.
        /// </summary>
        private void PauseAddCitationResultByIndex(string indexText)
        {
            int index;
            if (!int.TryParse(indexText, out index)) return;
            List<OffenseDefinition> offenses = GetCitationSearchResults(_citationReportSearch);
            if (offenses == null || index < 0 || index >= offenses.Count) return;
            OffenseDefinition offense = offenses[index];
            if (offense == null) return;
            _citationSelectedOffenses.Add(offense);
            _lastCadStatus = "Added citation offense: " + offense.Name + ".";
        }
        /// <summary>
        /// Same pattern for charges: the search is re-run with _arrestReportSearch, and each call
        /// appends another copy of the charge, with no duplicate check.
        /// </summary>
        private void PauseAddArrestResultByIndex(string indexText)
        {
            int index;
            if (!int.TryParse(indexText, out index)) return;
            List<ChargeDefinition> charges = GetArrestSearchResults(_arrestReportSearch);
            if (charges == null || index < 0 || index >= charges.Count) return;
            ChargeDefinition charge = charges[index];
            if (charge == null) return;
            _arrestSelectedCharges.Add(charge);
            _lastCadStatus = "Added arrest charge: " + charge.Name + ".";
        }
        /// <summary>
        /// Draws four lines for the looked-up person: name and provider, warrant status, the priors
        /// summary and the background warning text. When there is no warning, the Background line
        /// shows the "No background priors" fallback.
        /// </summary>
        private void DrawPausePriorsDetailPanel(ref int y)
        {
            CompuProPedRecord ped = GetPedLookupRecord();
            DrawPauseDetailLine("Subject", SafePauseValue(ped.FullName, "No person selected"), "Provider: " + SafePauseValue(ped.ProviderName, "Unknown"), ref y);
            DrawPauseDetailLine("Warrant", SafePauseValue(ped.WarrantStatus, "Unknown"), "Active warrants generate clickable prior details like Live CompuPro.", ref y);
            DrawPauseDetailLine("Summary", GetPausePriorsSummaryLine(), "Citation/arrest/local history from the same backend.", ref y);
            string warning;
            List<LocalPersonHistoryEntry> entries = BuildDisplayLocalPersonHistoryEntries(ped, out warning);
            DrawPauseDetailLine("Background", FirstNonEmpty(new[] { warning, "No background priors" }), "Use the left list to open full detail cards.", ref y);
        }
        /// <summary>
        /// Maps the selected tab to the left panel's heading with exact, case-sensitive
        /// comparisons. Any tab not listed, such as DASHBOARD, gets "ACTIONS / RECORDS".
        /// </summary>
        private string GetPauseComputerLeftPanelTitle()
        {
            string tab = PauseComputerTabs[Clamp(_pauseComputerTabIndex, 0, PauseComputerTabs.Length - 1)];
            if (tab == "PED RECORDS") return "PED RECORD / PRIORS";
            if (tab == "VEHICLE RECORDS") return "VEHICLE RECORDS";
            if (tab == "FIREARM RECORDS") return "FIREARM RECORDS";
            if (tab == "REPORTS") return "REPORTS / COURT";
            if (tab == "TRAFFIC STOP") return "TRAFFIC STOP SESSION";
            if (tab == "SYSTEM") return "SYSTEM";
            return "ACTIONS / RECORDS";
        }
    }
}
