/*
 * Gathers callout, agency and zone details from LSPDFR by reflection, draws the CompuPro terminal
 * pages with TerminalRenderer, and resolves vehicle, person and firearm records for those pages.
 * The reflection helpers catch every exception and return null, an empty string or a fixed
 * fallback text, so a missing LSPDFR method never breaks the draw. Lookups try sources in a fixed
 * order: a live world entity queried through the configured records provider, with a new
 * NativeRecordsProvider as fallback; then the DataStore cache; then a placeholder record. Resolved
 * records are cached and set on _recordContext, and most searches are logged to shift history. The
 * page drawers call the Get...LookupRecord getters each time they draw, so those getters must stay
 * cheap and side-effect tolerant.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using RAGENativeUI.Elements;
using PatrolSuite.CAD.Models;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Providers.Records;
using PatrolSuite.UI;
using PatrolSuite.Utilities;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Finds GetCurrentCallout by name at runtime and invokes it statically, so a Functions
        /// type without that method yields null. Any exception from reflection or from the callout
        /// call itself also yields null.
        /// </summary>
        private object GetCurrentLspdfrCalloutHandle()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo method = functionsType.GetMethod("GetCurrentCallout", BindingFlags.Public | BindingFlags.Static);
                if (method == null)
                    return null;

                return method.Invoke(null, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Searches the handle's public instance properties for a value that looks like a callout
        /// object. The first non-null value that exposes FriendlyName, CalloutMessage or
        /// CalloutPosition is returned. A null handle, no match, or an exception while listing
        /// properties returns null.
        /// </summary>
        private object ExtractCalloutObject(object handle)
        {
            if (handle == null)
                return null;

            try
            {
                PropertyInfo[] props = handle.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < props.Length; i++)
                {
                    object value = null;
                    // Each getter gets its own try, so one property that throws is skipped and the
                    // scan goes on to the next.
                    try { value = props[i].GetValue(handle, null); } catch { value = null; }
                    if (value == null)
                        continue;

                    if (HasProperty(value, "FriendlyName") || HasProperty(value, "CalloutMessage") || HasProperty(value, "CalloutPosition"))
                        return value;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// There are three outcomes. A null handle gives "Unavailable". A missing
        /// GetCalloutAcceptanceState method, a null result or any exception gives "Active".
        /// Otherwise the state's ToString is returned, for an enum its member name.
        /// </summary>
        private string GetCalloutAcceptanceStatus(object handle)
        {
            if (handle == null)
                return "Unavailable";

            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo method = functionsType.GetMethod("GetCalloutAcceptanceState", BindingFlags.Public | BindingFlags.Static);
                if (method == null)
                    return "Active";

                object value = method.Invoke(null, new object[] { handle });
                return value == null ? "Active" : value.ToString();
            }
            catch
            {
                return "Active";
            }
        }

        /// <summary>
        /// Only public instance properties count, and the name match is case-sensitive, so
        /// "friendlyname" does not find FriendlyName.
        /// </summary>
        private static bool HasProperty(object target, string name)
        {
            if (target == null)
                return false;

            return target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) != null;
        }

        /// <summary>
        /// Returns an empty string for a null target, a blank name, a missing property, a null
        /// value or any getter exception. Callers therefore test the result with IsNullOrWhiteSpace
        /// instead of catching.
        /// </summary>
        private static string GetStringProperty(object target, string name)
        {
            if (target == null || string.IsNullOrWhiteSpace(name))
                return string.Empty;

            try
            {
                PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop == null) return string.Empty;

                object value = prop.GetValue(target, null);
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The out value is always Vector3.Zero when this returns false. It returns true only when
        /// the property exists and its boxed value is a Vector3. A property of any other type fails
        /// even if it could be converted.
        /// </summary>
        private static bool TryGetVector3Property(object target, string name, out Vector3 value)
        {
            value = Vector3.Zero;
            if (target == null || string.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop == null)
                    return false;

                object raw = prop.GetValue(target, null);
                if (raw is Vector3)
                {
                    value = (Vector3)raw;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Same reflection pattern as the callout helpers: a missing method, a null result or an
        /// exception gives an empty string.
        /// </summary>
        private string GetCurrentAgencyName()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo method = functionsType.GetMethod("GetCurrentAgencyScriptName", BindingFlags.Public | BindingFlags.Static);
                if (method == null) return string.Empty;

                object value = method.Invoke(null, null);
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Both a blank street name and an exception map to the same "Unknown street" text, so the
        /// caller cannot tell them apart.
        /// </summary>
        private string GetStreetText(Vector3 position)
        {
            try
            {
                string street = Rage.World.GetStreetName(position);
                return string.IsNullOrWhiteSpace(street) ? "Unknown street" : street;
            }
            catch
            {
                return "Unknown street";
            }
        }

        /// <summary>
        /// Asks GetZoneAtPosition for the zone at the given point and prefers its RealAreaName
        /// property. If that property is missing or blank, the zone object's own ToString is shown.
        /// A missing method, a null zone or any exception gives "Unknown area".
        /// </summary>
        private string GetAreaText(Vector3 position)
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo method = functionsType.GetMethod("GetZoneAtPosition", BindingFlags.Public | BindingFlags.Static);
                if (method == null)
                    return "Unknown area";

                object value = method.Invoke(null, new object[] { position });
                if (value == null)
                    return "Unknown area";

                string display = GetStringProperty(value, "RealAreaName");
                if (!string.IsNullOrWhiteSpace(display)) return display;
                return value.ToString();
            }
            catch
            {
            }

            // Reached only when the try block threw, because every path inside it returns.
            return "Unknown area";
        }

        /// <summary>
        /// Distance from the player ped, in metres below 1000 and kilometres from 1000 up. For
        /// example, 850.4 gives "850 m" and 1234 gives "1.2 km". Formatting follows the current
        /// culture, so the decimal separator can differ. A missing player ped or any exception
        /// gives "Unknown".
        /// </summary>
        private string GetDistanceText(Vector3 position)
        {
            try
            {
                if (!SafeEntity.Exists(Game.LocalPlayer.Character))
                    return "Unknown";

                float dist = Game.LocalPlayer.Character.DistanceTo(position);
                if (dist >= 1000f)
                    return (dist / 1000f).ToString("0.0") + " km";
                return dist.ToString("0") + " m";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns the first entry that is not null or whitespace, exactly as given and not
        /// trimmed. A null array or all-blank entries give an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i];
            }
            return string.Empty;
        }

        /// <summary>
        /// Paints the fixed CompuPro frame: dark backdrop, background image, header bar with accent
        /// line, sidebar, main panel and alert rail, then the header texts and the two top buttons.
        /// DrawRect takes a centre point, so the header at WorkspaceTop + 0.027 with height 0.055
        /// spans the top 0.055, and the accent line sits on its lower edge. The placement flag only
        /// changes the title text.
        /// </summary>
        private void DrawCompuProWorkspace(bool placement)
        {
            bool useCustomBackground = _context.Config.PatrolLinkCad.CadCustomBackground;
            int bgOp = _context.Config.PatrolLinkCad.CadBackgroundOpacity;

            // Backdrop behind CompuPro
            TerminalRenderer.DrawRect(0.500f, 0.500f, 0.758f, 0.795f, 5, 15, 25, 235);

            // The custom-background flag and opacity come straight from config each call, so a
            // settings change shows on the next draw.
            _backgroundRenderer.Draw(WorkspaceLeft, WorkspaceTop, WorkspaceWidth, WorkspaceHeight, useCustomBackground, bgOp);

            // The palette is fetched after the backdrop and background, which use fixed colours
            // and do not follow the palette.
            CadPalette p = GetCurrentPalette();

            // Header bar
            TerminalRenderer.DrawRect(0.500f, WorkspaceTop + 0.027f, WorkspaceWidth, 0.055f, p.HeaderR, p.HeaderG, p.HeaderB, 245);
            TerminalRenderer.DrawRect(0.500f, WorkspaceTop + 0.055f, WorkspaceWidth, 0.003f, p.AccentR, p.AccentG, p.AccentB, 230);

            // Left sidebar
            TerminalRenderer.DrawRect(0.186f, 0.492f, 0.126f, 0.690f, p.SidebarR, p.SidebarG, p.SidebarB, 232);

            // Main content panel
            TerminalRenderer.DrawRect(0.475f, 0.505f, 0.420f, 0.650f, p.PanelR, p.PanelG, p.PanelB, 214);

            // Right alert rail
            TerminalRenderer.DrawRect(0.760f, 0.505f, 0.190f, 0.650f, p.PanelR, p.PanelG, p.PanelB, 222);

            TerminalRenderer.DrawText(placement ? "MOVE COMPUPRO" : "COMPUPRO", WorkspaceLeft + 0.017f, WorkspaceTop + 0.010f, 0.385f, 235, 245, 255, 255, false);
            // The final bool of DrawText centres the text on x, so the agency title is centred on
            // the screen at 0.500.
            TerminalRenderer.DrawText(GetCadAgencyTitle().ToUpperInvariant(), 0.500f, WorkspaceTop + 0.007f, 0.350f, p.AccentTextR, p.AccentTextG, p.AccentTextB, 255, true);
            TerminalRenderer.DrawText(GetHeaderStatusText(), WorkspaceLeft + 0.017f, WorkspaceTop + 0.040f, 0.205f, 160, 195, 220, 230, false);
            // The clock text starts 0.048 inside the workspace's right edge and is left-aligned.
            TerminalRenderer.DrawText(GetGameClockText(), WorkspaceLeft + WorkspaceWidth - 0.048f, WorkspaceTop + 0.010f, 0.260f, 210, 225, 238, 240, false);

            // Each button is highlighted when _activePage equals its label, so these page names
            // must match the labels exactly, including case.
            DrawTopButton(0.670f, "Officer Profile");
            DrawTopButton(0.770f, "Settings");
        }

        /// <summary>
        /// Button centred at x and at WorkspaceTop + 0.028, so its 0.032 height sits inside the
        /// 0.055 header bar. The label is centred on x and raised 0.012 to sit in the button's
        /// middle.
        /// </summary>
        private void DrawTopButton(float x, string label)
        {
            bool selected = _activePage == label;
            CadPalette p = GetCurrentPalette();

            float y = WorkspaceTop + 0.028f;
            float w = 0.085f;
            float h = 0.032f;

            TerminalRenderer.DrawRect(x, y, w, h,
                selected ? p.SelectedR : 18,
                selected ? p.SelectedG : 42,
                selected ? p.SelectedB : 62,
                225);

            TerminalRenderer.DrawText(label, x, y - 0.012f, 0.205f,
                selected ? 255 : 210,
                selected ? 255 : 225,
                selected ? 255 : 238,
                240, true);
        }

        /// <summary>
        /// Footer hint text depends on the mode. Placement mode lists the drag, resize and nudge
        /// keys; normal mode lists the navigation keys.
        /// </summary>
        private void DrawFooter(bool placement)
        {
            string footer = placement
                ? "Drag CompuPro   Mouse Wheel Resize   Arrow/Numpad Nudge   ENTER/BACK Save"
                : "Mouse Select   UP/DOWN Navigate   ENTER Open   BACK Back / Close";

            // The strip is centred 0.021 above the workspace bottom with height 0.035, so it
            // covers from 0.0385 to 0.0035 above the bottom edge.
            TerminalRenderer.DrawRect(0.500f, WorkspaceTop + WorkspaceHeight - 0.021f, WorkspaceWidth, 0.035f,
                7, 18, 29, 234);

            TerminalRenderer.DrawText(footer, WorkspaceLeft + 0.017f, WorkspaceTop + WorkspaceHeight - 0.034f, 0.205f, 175, 205, 225, 228, false);
        }

        /// <summary>
        /// Lists _homeItems in fixed slots, with row i centred at 0.220 + 0.055 × i; the fifth
        /// item, for example, sits at 0.440. Rows are not clipped, so every item is drawn however
        /// many there are.
        /// </summary>
        private void DrawSidebar()
        {
            TerminalRenderer.DrawText("NAVIGATION", 0.144f, 0.162f, 0.245f, 170, 205, 225, 235, false);
            TerminalRenderer.DrawRect(0.186f, 0.190f, 0.112f, 0.002f, 95, 135, 165, 190);

            for (int i = 0; i < _homeItems.Count; i++)
            {
                float y = 0.220f + (i * 0.055f);
                // The cursor shows only on the Home page and only while no ALPR card is selected
                // (index below zero). Selecting a card therefore takes the cursor off the sidebar.
                bool isCursor = _activePage == "Home" && i == _selectedIndex && _selectedAlprAlertIndex < 0;
                // Active marks the page already open. It is drawn dimmer than the cursor, and the
                // cursor colour wins when both apply.
                bool isActive = _activePage == _homeItems[i];

                int r = isCursor ? 36 : (isActive ? 22 : 10);
                int g = isCursor ? 78 : (isActive ? 55 : 28);
                int b = isCursor ? 112 : (isActive ? 78 : 42);

                TerminalRenderer.DrawRect(0.186f, y, 0.112f, 0.043f, r, g, b, isCursor ? 238 : 205);

                if (isCursor)
                {
                    // Thin gold marker at x 0.132, just inside the sidebar rect's left edge at
                    // 0.130 (0.186 − 0.126/2).
                    TerminalRenderer.DrawRect(0.132f, y, 0.004f, 0.043f, 220, 165, 45, 245);
                }

                TerminalRenderer.DrawText(_homeItems[i], 0.148f, y - 0.014f, 0.235f,
                    isCursor ? 255 : 205,
                    isCursor ? 255 : 220,
                    isCursor ? 255 : 232,
                    240, false);
            }
        }

        /// <summary>
        /// Draws the right-hand alert rail: a header, then either an empty-state box or one card
        /// per alert. With no alerts it shows the placeholder and returns before drawing any card.
        /// </summary>
        private void DrawAlprAlertCards()
        {
            List<AlprHitRecord> alerts = GetCadAlprAlerts();

            TerminalRenderer.DrawText("ALPR ALERTS", 0.675f, 0.162f, 0.260f, 230, 205, 95, 245, false);
            TerminalRenderer.DrawRect(0.760f, 0.190f, 0.168f, 0.002f, 160, 120, 35, 190);

            if (alerts.Count == 0)
            {
                TerminalRenderer.DrawRect(0.760f, 0.245f, 0.168f, 0.075f, 10, 24, 36, 205);
                TerminalRenderer.DrawText("No active ALPR alerts", 0.680f, 0.222f, 0.225f, 155, 180, 200, 220, false);
                TerminalRenderer.DrawText("Flagged reads appear here.", 0.680f, 0.252f, 0.205f, 120, 150, 170, 205, false);
                return;
            }

            // Every alert gets a card, stacked by index. A card is shown as selected when its
            // index equals _selectedAlprAlertIndex, so −1 leaves all cards unselected.
            for (int i = 0; i < alerts.Count; i++)
            {
                DrawAlprAlertCard(alerts[i], i, i == _selectedAlprAlertIndex);
            }
        }

        /// <summary>
        /// Card placed by its top-left corner (x, y) and converted to a centre (cx, cy) for
        /// DrawRect. The border rect is 0.005 wider and 0.007 taller than the body, leaving a
        /// 0.0025/0.0035 rim on each side. Card i starts at y 0.215 + 0.152 × i.
        /// </summary>
        private void DrawAlprAlertCard(AlprHitRecord hit, int index, bool selected)
        {
            if (hit == null)
                return;

            float x = 0.672f;
            float y = 0.215f + (index * 0.152f);
            float w = 0.170f;
            float h = 0.128f;
            float cx = x + (w / 2.0f);
            float cy = y + (h / 2.0f);

            // The header strip takes the return status colour scaled down by integer division,
            // with floors. For a status colour of (255, 60, 60), that gives R max(8, 36) = 36, G
            // max(12, 7) = 12 and B max(18, 6) = 18.
            Color status = GetAlprStatusColor(hit.ReturnStatus);
            int darkR = Math.Max(8, status.R / 7);
            int darkG = Math.Max(12, status.G / 8);
            int darkB = Math.Max(18, status.B / 9);

            // A selected card uses the full status colour for its border. An unselected one halves
            // it with floors, so (255, 60, 60) becomes (127, 65, 35).
            TerminalRenderer.DrawRect(cx, cy, w + 0.005f, h + 0.007f,
                selected ? status.R : Math.Max(80, status.R / 2),
                selected ? status.G : Math.Max(65, status.G / 2),
                selected ? status.B : Math.Max(35, status.B / 2),
                228);
            TerminalRenderer.DrawRect(cx, cy, w, h, 11, 24, 34, 236);
            TerminalRenderer.DrawRect(cx, y + 0.017f, w, 0.034f, darkR, darkG, darkB, 238);

            TerminalRenderer.DrawText("!  ALPR Alert", x + 0.010f, y + 0.005f, 0.235f,
                status.R, status.G, status.B, 255, false);
            // Plate shortened to 10 characters and placed 0.065 from the card's right edge,
            // leaving room for the "X" glyph at 0.018.
            TerminalRenderer.DrawText(Shorten(hit.Plate, 10), x + w - 0.065f, y + 0.005f, 0.225f, 255, 235, 115, 255, false);
            TerminalRenderer.DrawText("X", x + w - 0.018f, y + 0.004f, 0.235f, 255, 240, 190, 255, false);

            TerminalRenderer.DrawText("Return", x + 0.012f, y + 0.043f, 0.205f, 130, 160, 185, 230, false);
            TerminalRenderer.DrawText(Shorten(hit.ReturnStatus, 18), x + 0.064f, y + 0.043f, 0.205f, status.R, status.G, status.B, 245, false);
            TerminalRenderer.DrawText("Model", x + 0.012f, y + 0.067f, 0.202f, 130, 160, 185, 230, false);
            TerminalRenderer.DrawText(Shorten(GetVehicleDisplayName(hit), 18), x + 0.064f, y + 0.067f, 0.202f, 208, 225, 235, 235, false);

            // The bottom action bar follows the same selected/unselected rule as the border, but
            // with different floors (90, 70, 20).
            TerminalRenderer.DrawRect(cx, y + h - 0.018f, w - 0.020f, 0.026f,
                selected ? status.R : Math.Max(90, status.R / 2),
                selected ? status.G : Math.Max(70, status.G / 2),
                selected ? status.B : Math.Max(20, status.B / 2),
                228);
            TerminalRenderer.DrawText("Open Vehicle Search", x + 0.028f, y + h - 0.031f, 0.203f, 255, 245, 182, 250, false);
        }

        /// <summary>
        /// Home page with three windows stacked down the main column. The provider status text and
        /// the ALPR alert list are fetched fresh on every draw.
        /// </summary>
        private void DrawHome()
        {
            DrawWindow(MainLeft, 0.170f, MainWidth, 0.250f, "ACTIVE SHIFT");

            // Record rows on this page are 0.045 apart, starting at 0.225.
            DrawRecordRow("Status", "Online", 0.225f, 150, 235, 175);
            DrawRecordRow("Provider", Shorten(_context.Providers.GetRecordsProviderStatusText(), 34), 0.270f);
            DrawRecordRow("ALPR Alerts", GetCadAlprAlerts().Count.ToString(), 0.315f, 240, 210, 100);
            DrawRecordRow("Background", Shorten(_backgroundRenderer.GetActiveBackgroundName(), 30), 0.360f);

            DrawWindow(MainLeft, 0.455f, MainWidth, 0.230f, "QUICK LOOKUP");
            DrawSharpPanelCell(0.340f, 0.476f, 0.255f, 0.040f, 17, 40, 58, 228);
            TerminalRenderer.DrawText("Use Vehicle/Person Search for manual records", 0.352f, 0.481f, 0.210f, 130, 160, 185, 220, false);
            TerminalRenderer.DrawText("ALPR cards auto-load their hit. Manual lookup pages only search when you click a search field.", 0.305f, 0.545f, 0.195f, 198, 214, 226, 230, false);

            DrawWindow(MainLeft, 0.710f, MainWidth, 0.135f, "SYSTEM NOTES");
            TerminalRenderer.DrawText("Radar and ALPR context is staged here for traffic stop workflow.", 0.305f, 0.700f, 0.200f, 198, 214, 226, 230, false);
            TerminalRenderer.DrawText("Records provider: " + Shorten(_context.Providers.GetRecordsProviderStatusText(), 42), 0.305f, 0.735f, 0.200f, 145, 175, 200, 225, false);
        }

        /// <summary>
        /// Person page for whatever GetPedLookupRecord returns. The photo panel reads the record's
        /// Ped field, so only records carrying a ped can show a headshot.
        /// </summary>
        private void DrawPedLookup()
        {
            DrawWindow(MainLeft, 0.170f, MainWidth, 0.610f, "PERSON LOOKUP");

            CompuProPedRecord ped = GetPedLookupRecord();
            DrawPedPhotoPanel(ped.Ped);

            DrawRecordRow("Search", string.IsNullOrWhiteSpace(_manualPersonLookup) ? "Click to search name" : _manualPersonLookup, 0.225f, 160, 215, 245);
            DrawRecordRow("Name", SafeText(ped.FullName), 0.270f);
            DrawRecordRow("DOB", SafeText(ped.DateOfBirth), 0.315f);
            DrawRecordRow("License", SafeText(ped.LicenseStatus), 0.360f);
            // Warrant colouring is based on text, not a flag. Any status containing "Active" in
            // any case, such as "Active warrant", turns the value amber (240, 185, 105); other
            // values keep the default colour.
            bool warrantActive = SafeText(ped.WarrantStatus).IndexOf("Active", StringComparison.OrdinalIgnoreCase) >= 0;
            DrawRecordRow("Warrants", SafeText(ped.WarrantStatus), 0.405f, warrantActive ? 240 : 210, warrantActive ? 185 : 225, warrantActive ? 105 : 238);
            DrawRecordRow("Priors", "Open the Priors tab for report history", 0.450f);

            // Notes are cut to 74 characters, and SafeText is applied before Shorten so a null
            // note does not reach Shorten.
            TerminalRenderer.DrawText(Shorten(SafeText(ped.Notes), 74), 0.305f, 0.54f, 0.195f, 185, 205, 220, 225, false);
        }

        /// <summary>
        /// Vehicle page for whatever GetVehicleLookupRecord returns. The image panel keys off
        /// _activeVehicleLookupHit, not the record, so it shows "MANUAL LOOKUP" whenever no ALPR
        /// hit is open.
        /// </summary>
        private void DrawVehicleLookup()
        {
            DrawWindow(MainLeft, 0.170f, MainWidth, 0.640f, "VEHICLE LOOKUP");

            CompuProVehicleRecord veh = GetVehicleLookupRecord();
            DrawVehicleImagePanel(_activeVehicleLookupHit);

            DrawRecordRow("Plate Search", GetVehicleSearchLabel(), 0.225f, 160, 215, 245);
            DrawRecordRow("Model", SafeText(veh.Model), 0.270f);
            DrawRecordRow("Owner", SafeText(veh.OwnerName), 0.315f);
            // IsFlagged drives both the Registration and Flags colours: amber when flagged,
            // otherwise the default colour for Registration and green for Flags.
            DrawRecordRow("Registration", SafeText(veh.RegistrationStatus), 0.360f, veh.IsFlagged ? 240 : 210, veh.IsFlagged ? 205 : 225, veh.IsFlagged ? 105 : 238);
            DrawRecordRow("Insurance", SafeText(veh.InsuranceStatus), 0.405f);
            DrawRecordRow("Flags", SafeText(veh.Flags), 0.450f, veh.IsFlagged ? 240 : 150, veh.IsFlagged ? 185 : 230, veh.IsFlagged ? 105 : 170);
            // The Reference row is green when the record still holds a live vehicle and reddish
            // when it does not.
            DrawRecordRow("Reference", veh.HasActiveVehicle ? "Vehicle still active" : "No live vehicle reference", 0.495f, veh.HasActiveVehicle ? 150 : 230, veh.HasActiveVehicle ? 230 : 150, 170);

            DrawDivider(0.590f);
            TerminalRenderer.DrawText(Shorten(SafeText(veh.Notes), 72), 0.305f, 0.615f, 0.195f, 185, 205, 220, 225, false);
        }

        /// <summary>
        /// A main-column panel: x and y are its top-left corner, with the title in a header strip
        /// of MainHeaderHeight.
        /// </summary>
        private void DrawWindow(float x, float y, float width, float height, string title)
        {
            CadPalette p = GetCurrentPalette();
            // The body rect uses MainPanelAlpha, truncated to an int. The header strip is drawn
            // over the top MainHeaderHeight of it, and the accent line sits on the strip's lower
            // edge.
            TerminalRenderer.DrawRect(x + (width / 2.0f), y + (height / 2.0f), width, height, p.PanelR, p.PanelG, p.PanelB, (int)MainPanelAlpha);
            TerminalRenderer.DrawRect(x + (width / 2.0f), y + (MainHeaderHeight / 2.0f), width, MainHeaderHeight, p.HeaderR, p.HeaderG, p.HeaderB, 240);
            TerminalRenderer.DrawRect(x + (width / 2.0f), y + MainHeaderHeight, width, 0.002f, p.AccentR, p.AccentG, p.AccentB, 220);
            TerminalRenderer.DrawText(title, x + 0.012f, y + 0.007f, 0.235f, p.AccentTextR, p.AccentTextG, p.AccentTextB, 245, false);
        }

        /// <summary>
        /// Shortcut for a row whose value uses the default light-blue text colour (210, 225, 238).
        /// </summary>
        private void DrawRecordRow(string label, string value, float y)
        {
            DrawRecordRow(label, value, y, 210, 225, 238);
        }

        /// <summary>
        /// One label/value line of a main window, centred on y; the value takes the given colour.
        /// </summary>
        private void DrawRecordRow(string label, string value, float y, int r, int g, int b)
        {
            // The backing bar is 0.020 narrower than the main column, which leaves a 0.010 margin
            // on each side. Values are cut to 48 characters and start 0.110 from the column's left
            // edge.
            TerminalRenderer.DrawRect(MainLeft + (MainWidth / 2.0f), y, MainWidth - 0.020f, 0.038f, 10, 26, 40, 205);
            TerminalRenderer.DrawText(label, MainLeft + 0.020f, y - 0.012f, 0.220f, 130, 160, 185, 235, false);
            TerminalRenderer.DrawText(Shorten(value, 48), MainLeft + 0.110f, y - 0.012f, 0.220f, r, g, b, 245, false);
        }

        /// <summary>
        /// A flat cell with x and y as its top-left corner.
        /// </summary>
        private static void DrawSharpPanelCell(float x, float y, float width, float height, int r, int g, int b, int a)
        {
            // Converts a top-left corner to the centre point DrawRect expects, e.g. x 0.340 with
            // width 0.255 gives centre 0.4675.
            TerminalRenderer.DrawRect(x + (width / 2.0f), y + (height / 2.0f), width, height, r, g, b, a);
        }

        /// <summary>
        /// The ped's headshot in the top-right of the person window, or a placeholder while there
        /// is no live ped or the headshot is not ready.
        /// </summary>
        private void DrawPedPhotoPanel(Ped ped)
        {
            // The 0.090-wide cell starts 0.105 in from the main column's right edge, leaving a
            // 0.015 margin.
            float x = MainLeft + MainWidth - 0.105f;
            float y = 0.215f;
            DrawSharpPanelCell(x, y, 0.090f, 0.160f, 8, 20, 32, 235);
            string texture = GetPedHeadshotTexture(ped);
            if (!string.IsNullOrEmpty(texture))
            {
                // The headshot texture name serves as both the dictionary and the texture name.
                // The sprite is 0.084 × 0.150, centred in the 0.090 × 0.160 cell.
                TerminalRenderer.DrawSprite(texture, texture, x + 0.045f, y + 0.080f, 0.084f, 0.150f, 0f, 255, 255, 255, 255);
                return;
            }

            // "PHOTO LOADING" means the ped exists but no texture is ready yet; "NO PHOTO" means
            // there is no live ped.
            TerminalRenderer.DrawText(SafeEntity.Exists(ped) ? "PHOTO LOADING" : "NO PHOTO", x + 0.045f, y + 0.070f, 0.200f, 150, 175, 195, 225, true);
        }

        /// <summary>
        /// The vehicle's class and name in the top-right of the vehicle window; an open ALPR hit
        /// adds its return in the hit's status colour.
        /// </summary>
        private void DrawVehicleImagePanel(AlprHitRecord hit)
        {
            float x = MainLeft + MainWidth - 0.105f;
            float y = 0.215f;
            DrawSharpPanelCell(x, y, 0.090f, 0.160f, 8, 20, 32, 235);
            if (hit == null)
            {
                TerminalRenderer.DrawText("MANUAL LOOKUP", x + 0.045f, y + 0.070f, 0.200f, 150, 175, 195, 225, true);
                return;
            }

            // Class label, name and return status lines are all centred on the cell's middle,
            // 0.035 apart, with only the return status tinted by its colour.
            Color status = GetAlprStatusColor(hit.ReturnStatus);
            TerminalRenderer.DrawText(GetVehicleClassLabel(hit).ToUpperInvariant(), x + 0.045f, y + 0.040f, 0.220f, 210, 225, 238, 240, true);
            TerminalRenderer.DrawText(Shorten(GetVehicleDisplayName(hit), 16), x + 0.045f, y + 0.075f, 0.200f, 185, 205, 220, 235, true);
            TerminalRenderer.DrawText(Shorten(hit.ReturnStatus, 16), x + 0.045f, y + 0.110f, 0.200f, status.R, status.G, status.B, 245, true);
        }

        /// <summary>
        /// Accent-coloured line with the same 0.010 inset as record rows, centred on y.
        /// </summary>
        private void DrawDivider(float y)
        {
            CadPalette p = GetCurrentPalette();
            TerminalRenderer.DrawRect(MainLeft + (MainWidth / 2.0f), y, MainWidth - 0.020f, 0.002f, p.AccentR, p.AccentG, p.AccentB, 180);
        }

        /// <summary>
        /// The header's second line: who is signed in and where records come from, e.g. "Unit
        /// 7-NORA-10 / Officer II #56842 / Records: Native / Live".
        /// </summary>
        private string GetHeaderStatusText()
        {
            // A null Providers reads as "Native"; the officer fields go through SafeText, so blank
            // config values still give a full line.
            string records = _context.Providers == null ? "Native" : _context.Providers.GetRecordsProviderStatusText();
            return "Unit " + SafeText(_context.Config.PatrolLinkCad.OfficerCallsign)
                + " / " + SafeText(_context.Config.PatrolLinkCad.OfficerRank) + " #" + SafeText(_context.Config.PatrolLinkCad.OfficerBadgeNumber)
                + " / Records: " + records
                + " / " + GetCompuProDisplayMode();
        }

        /// <summary>
        /// The in-game time of day as HH:mm.
        /// </summary>
        internal static string GetGameClockText()
        {
            try
            {
                // Reads the game clock via natives. For 9 hours and 5 minutes the result is
                // "09:05". Any exception from the native calls gives "--:--".
                int hours = NativeFunction.Natives.GET_CLOCK_HOURS<int>();
                int minutes = NativeFunction.Natives.GET_CLOCK_MINUTES<int>();
                return hours.ToString("00") + ":" + minutes.ToString("00");
            }
            catch
            {
                return "--:--";
            }
        }

        /// <summary>
        /// An open ALPR hit takes precedence over a typed plate and is marked, e.g. "ABC123
        /// (ALPR)". A typed plate is shown in upper case. Both are cut to 42 characters.
        /// </summary>
        private string GetVehicleSearchLabel()
        {
            if (_activeVehicleLookupHit != null)
            {
                return Shorten(SafeText(_activeVehicleLookupHit.Plate) + " (ALPR)", 42);
            }

            if (!string.IsNullOrWhiteSpace(_manualPlateLookup))
            {
                return Shorten(_manualPlateLookup.ToUpperInvariant(), 42);
            }

            return "Click to search plate";
        }


        /// <summary>
        /// Picks the vehicle record for the vehicle page. With an open ALPR hit it tries, in order:
        /// a live provider lookup on the hit's vehicle, then a provider-backed cache entry, then a
        /// native record built from the hit. Each of those results is cached and set on
        /// _recordContext. With only a typed plate it returns the stored manual record, then a
        /// cache entry, then a placeholder, and changes nothing. With neither it returns the empty
        /// record. Because this runs on each draw, an open hit repeats the provider query and cache
        /// write every time.
        /// </summary>
        private CompuProVehicleRecord GetVehicleLookupRecord()
        {
            if (_activeVehicleLookupHit != null)
            {
                CompuProVehicleRecord liveFromHit = null;
                Vehicle hitVehicle = null;
                string hitPlate = _activeVehicleLookupHit.Plate;

                // A Vehicle getter that throws is treated the same as no vehicle.
                try { hitVehicle = _activeVehicleLookupHit.Vehicle; } catch { hitVehicle = null; }

                if (SafeEntity.Exists(hitVehicle))
                {
                    try
                    {
                        if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                        {
                            // The hit is not passed to the provider (third argument null), so the
                            // provider's flags stay separate from the ALPR return, as the note
                            // below states.
                            liveFromHit = _context.Providers.RecordsProvider.GetVehicleRecord(hitVehicle, hitPlate, null);
                        }
                    }
                    catch
                    {
                    }

                    if (liveFromHit == null)
                    {
                        // Native fallback when no provider is configured, the provider threw, or
                        // it returned null.
                        liveFromHit = new NativeRecordsProvider().GetVehicleRecord(hitVehicle, hitPlate, null);
                    }

                    if (liveFromHit != null)
                    {
                        // The hit's plate is kept only when the provider returned no plate, so a
                        // provider-supplied plate wins.
                        if (string.IsNullOrWhiteSpace(liveFromHit.Plate))
                            liveFromHit.Plate = hitPlate;

                        liveFromHit.Vehicle = hitVehicle;
                        liveFromHit.HasActiveVehicle = true;
                        liveFromHit.SourceHit = _activeVehicleLookupHit;
                        liveFromHit.Notes = "ALPR alert opened this vehicle. Live provider lookup applied; ALPR return is kept separate from provider flags.";

                        CacheVehicleRecordIfUseful(liveFromHit);
                        _recordContext.SetVehicle(liveFromHit);
                        return liveFromHit;
                    }
                }

                // Cache entries written only by camera-style sources are skipped here, so the
                // native record built from the hit below is used instead of them.
                CompuProVehicleRecord cachedFromHit = FindCachedVehicleRecord(_activeVehicleLookupHit.Plate);
                if (IsStableProviderVehicleCache(cachedFromHit))
                {
                    _recordContext.SetVehicle(cachedFromHit);
                    return cachedFromHit;
                }

                // Unlike the live branch, this passes the hit itself to the native provider, so
                // the record can draw on the ALPR data.
                CompuProVehicleRecord fallback = new NativeRecordsProvider().GetVehicleRecord(_activeVehicleLookupHit.Vehicle, _activeVehicleLookupHit.Plate, _activeVehicleLookupHit);
                CacheVehicleRecordIfUseful(fallback);
                _recordContext.SetVehicle(fallback);
                return fallback;
            }

            // The manual path never writes the cache or _recordContext. Those writes belong to
            // ResolveManualPlateLookup when the search is run.
            if (!string.IsNullOrWhiteSpace(_manualPlateLookup))
            {
                if (_manualVehicleLookupRecord != null)
                {
                    return _manualVehicleLookupRecord;
                }

                CompuProVehicleRecord cached = FindCachedVehicleRecord(_manualPlateLookup);
                if (cached != null)
                {
                    return cached;
                }

                return CreateManualVehicleLookupRecord(_manualPlateLookup);
            }

            return CreateEmptyVehicleLookupRecord();
        }

        /// <summary>
        /// Same order as the manual vehicle path: the stored manual record, then a cache match by
        /// name, then a placeholder. No live peds are scanned here; live matching happens only in
        /// ResolveManualPersonLookup.
        /// </summary>
        private CompuProPedRecord GetPedLookupRecord()
        {
            if (!string.IsNullOrWhiteSpace(_manualPersonLookup))
            {
                if (_manualPedLookupRecord != null)
                {
                    return _manualPedLookupRecord;
                }

                CompuProPedRecord cachedPed = FindCachedPedRecord(_manualPersonLookup);
                if (cachedPed != null)
                {
                    return cachedPed;
                }

                return CreateManualPedLookupRecord(_manualPersonLookup);
            }

            return CreateEmptyPedLookupRecord();
        }

        /// <summary>
        /// Same order again for firearms: the stored manual record, then a cache match by serial,
        /// then a placeholder.
        /// </summary>
        private CompuProFirearmRecord GetFirearmLookupRecord()
        {
            if (!string.IsNullOrWhiteSpace(_manualFirearmLookup))
            {
                if (_manualFirearmLookupRecord != null)
                {
                    return _manualFirearmLookupRecord;
                }

                CompuProFirearmRecord cachedFirearm = FindCachedFirearmRecord(_manualFirearmLookup);
                if (cachedFirearm != null)
                    return cachedFirearm;

                return CreateManualFirearmLookupRecord(_manualFirearmLookup);
            }

            return CreateEmptyFirearmLookupRecord();
        }

        /// <summary>
        /// Runs a serial search. Unlike the vehicle and person searches, the cache is checked first
        /// and no live entity is scanned. A cache hit has its Notes replaced, is set on
        /// _recordContext and is logged. Otherwise the provider, then the native provider, is asked
        /// with the current linked person and vehicle, and the result is cached and set on
        /// _recordContext. A blank serial returns null.
        /// </summary>
        private CompuProFirearmRecord ResolveManualFirearmLookup(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                return null;

            CompuProFirearmRecord cached = FindCachedFirearmRecord(serialNumber);
            if (cached != null)
            {
                cached.Notes = "Manual serial search matched CompuPro's learned firearm cache.";
                _recordContext.SetFirearm(cached);

                // Wrapped so a history failure, or a null _context, does not stop the cached
                // record being returned.
                try
                {
                    _context.DataStore.AddShiftHistory("Firearm", "Firearm cache search", cached.SerialNumber + " - " + cached.Status, cached.RegisteredOwner, cached.FoundInVehiclePlate, cached.SerialNumber, null);
                }
                catch
                {
                }

                return cached;
            }

            CompuProFirearmRecord result = null;
            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                {
                    // The context's current person and vehicle are preferred, and the manual
                    // lookup records are used only when the context slots are null.
                    result = _context.Providers.RecordsProvider.GetFirearmRecord(serialNumber, _recordContext.CurrentPerson ?? _manualPedLookupRecord, _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord);
                }
            }
            catch
            {
            }

            if (result == null)
            {
                result = new NativeRecordsProvider().GetFirearmRecord(serialNumber, _recordContext.CurrentPerson ?? _manualPedLookupRecord, _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord);
            }

            // The null check lives inside CacheFirearmRecordIfUseful, so a null result is simply
            // not cached.
            CacheFirearmRecordIfUseful(result);
            _recordContext.SetFirearm(result);
            return result;
        }

        /// <summary>
        /// Null when _context or DataStore is missing or the store throws, so callers treat every
        /// failure as a cache miss.
        /// </summary>
        private CompuProFirearmRecord FindCachedFirearmRecord(string serialNumber)
        {
            try
            {
                return _context != null && _context.DataStore != null ? _context.DataStore.FindCachedFirearmRecordBySerial(serialNumber) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The only checks here are for a missing context, store or record, and exceptions from the
        /// store are swallowed. Any further decision about what is worth caching lies with
        /// CacheFirearmRecord.
        /// </summary>
        private void CacheFirearmRecordIfUseful(CompuProFirearmRecord record)
        {
            try
            {
                if (_context != null && _context.DataStore != null && record != null)
                {
                    _context.DataStore.CacheFirearmRecord(record);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Placeholder for a serial with no match. The serial is trimmed and upper-cased (" ab12 "
        /// becomes "AB12"). The owner and found-on fields borrow the person in _recordContext, and
        /// the plate borrows the current vehicle; each is "Unknown" when that slot is empty.
        /// </summary>
        private CompuProFirearmRecord CreateManualFirearmLookupRecord(string serialNumber)
        {
            return new CompuProFirearmRecord
            {
                ProviderName = "Manual Search",
                SerialNumber = string.IsNullOrWhiteSpace(serialNumber) ? "No firearm selected" : serialNumber.Trim().ToUpperInvariant(),
                WeaponType = "Unknown",
                ModelName = "Unknown Weapon",
                RegisteredOwner = _recordContext.CurrentPerson == null ? "Unknown" : SafeText(_recordContext.CurrentPerson.FullName),
                OwnerDob = _recordContext.CurrentPerson == null ? "Unknown" : SafeText(_recordContext.CurrentPerson.DateOfBirth),
                Status = "No provider match",
                PermitStatus = "Unknown",
                FoundOnPerson = _recordContext.CurrentPerson == null ? "Unknown" : SafeText(_recordContext.CurrentPerson.FullName),
                FoundInVehiclePlate = _recordContext.CurrentVehicle == null ? "Unknown" : SafeText(_recordContext.CurrentVehicle.Plate),
                Notes = "Manual serial search staged. Provider/cache data appears when available.",
                IsFlagged = false
            };
        }

        /// <summary>
        /// Fixed record shown when no serial has been entered; it carries no context data.
        /// </summary>
        private CompuProFirearmRecord CreateEmptyFirearmLookupRecord()
        {
            return new CompuProFirearmRecord
            {
                ProviderName = "None",
                SerialNumber = "No firearm selected",
                WeaponType = "Unknown",
                ModelName = "Unknown Weapon",
                RegisteredOwner = "Unknown",
                OwnerDob = "Unknown",
                Status = "No lookup loaded",
                PermitStatus = "Unknown",
                FoundOnPerson = "Unknown",
                FoundInVehiclePlate = "Unknown",
                Notes = "Search a serial number or attach a firearm to a case file.",
                IsFlagged = false
            };
        }

        /// <summary>
        /// Plate lookup in the store's cache. A missing context or store, or an exception, reads as
        /// no match.
        /// </summary>
        private CompuProVehicleRecord FindCachedVehicleRecord(string plate)
        {
            try
            {
                return _context != null && _context.DataStore != null ? _context.DataStore.FindCachedVehicleRecordByPlate(plate) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Name lookup in the store's cache, with the same failure handling as the plate lookup.
        /// </summary>
        private CompuProPedRecord FindCachedPedRecord(string name)
        {
            try
            {
                return _context != null && _context.DataStore != null ? _context.DataStore.FindCachedPedRecordByName(name) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Like the firearm version, this checks only for null context, store and record, and
        /// swallows store exceptions.
        /// </summary>
        private void CacheVehicleRecordIfUseful(CompuProVehicleRecord record)
        {
            try
            {
                if (_context != null && _context.DataStore != null && record != null)
                {
                    _context.DataStore.CacheVehicleRecord(record);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same guard pattern, for person records.
        /// </summary>
        private void CachePedRecordIfUseful(CompuProPedRecord record)
        {
            try
            {
                if (_context != null && _context.DataStore != null && record != null)
                {
                    _context.DataStore.CachePedRecord(record);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A cached vehicle counts as stable when a full records provider wrote it, not only a
        /// camera-style source (ALPR, Radar, RoadWatch...), by the same rule the data store uses.
        /// </summary>
        private static bool IsStableProviderVehicleCache(CompuProVehicleRecord record)
        {
            // A null record is never stable. Otherwise the rule depends only on ProviderName, not
            // on the record's contents.
            return record != null && RuntimeDataStore.IsProviderBackedVehicleCacheSource(record.ProviderName);
        }

        /// <summary>
        /// The placeholder carries only the typed plate; every provider field stays unknown until a
        /// live vehicle or the cache matches.
        /// </summary>
        private CompuProVehicleRecord CreateManualVehicleLookupRecord(string plate)
        {
            // The plate is trimmed and upper-cased, so " abc 123 " becomes "ABC 123". With a blank
            // plate it reads "No vehicle selected".
            return new CompuProVehicleRecord
            {
                ProviderName = "Manual Search",
                Plate = string.IsNullOrWhiteSpace(plate) ? "No vehicle selected" : plate.Trim().ToUpperInvariant(),
                Model = "Unknown Vehicle",
                OwnerName = "Unknown Owner",
                RegistrationStatus = "No provider match",
                RegistrationExpiration = "Unknown",
                InsuranceStatus = "Unknown",
                InsuranceExpiration = "Unknown",
                Vin = "Unknown",
                Flags = "No flags",
                Notes = "Manual plate search staged. Provider/cache data appears when available.",
                IsFlagged = false,
                HasActiveVehicle = false
            };
        }

        /// <summary>
        /// Fixed record shown when neither an ALPR hit nor a typed plate exists. "No lookup loaded"
        /// marks it apart from the manual placeholder's "No provider match".
        /// </summary>
        private CompuProVehicleRecord CreateEmptyVehicleLookupRecord()
        {
            return new CompuProVehicleRecord
            {
                ProviderName = "None",
                Plate = "No vehicle selected",
                Model = "Unknown Vehicle",
                OwnerName = "Unknown Owner",
                RegistrationStatus = "No lookup loaded",
                RegistrationExpiration = "Unknown",
                InsuranceStatus = "Unknown",
                InsuranceExpiration = "Unknown",
                Vin = "Unknown",
                Flags = "No flags",
                Notes = "Search a plate or open an ALPR alert.",
                IsFlagged = false,
                HasActiveVehicle = false
            };
        }

        /// <summary>
        /// The name is trimmed but its case is kept as typed. Ped stays null, so the person page
        /// shows "NO PHOTO".
        /// </summary>
        private CompuProPedRecord CreateManualPedLookupRecord(string name)
        {
            return new CompuProPedRecord
            {
                ProviderName = "Manual Search",
                FullName = string.IsNullOrWhiteSpace(name) ? "No person selected" : name.Trim(),
                DateOfBirth = "Unknown",
                Gender = "Unknown",
                Address = "Unknown",
                LicenseStatus = "No provider match",
                LicenseExpiration = "Unknown",
                WarrantStatus = "Unknown",
                AlcoholStatus = "Unknown",
                DrugStatus = "Unknown",
                Notes = "Manual name search staged. Provider/cache data appears when available.",
                Ped = null
            };
        }

        /// <summary>
        /// Fixed record shown before any name search. "No lookup loaded" tells it apart from the
        /// manual placeholder.
        /// </summary>
        private CompuProPedRecord CreateEmptyPedLookupRecord()
        {
            return new CompuProPedRecord
            {
                ProviderName = "None",
                FullName = "No person selected",
                DateOfBirth = "Unknown",
                Gender = "Unknown",
                Address = "Unknown",
                LicenseStatus = "No lookup loaded",
                LicenseExpiration = "Unknown",
                WarrantStatus = "Unknown",
                AlcoholStatus = "Unknown",
                DrugStatus = "Unknown",
                Notes = "Search a name or identify a subject.",
                Ped = null
            };
        }

        /// <summary>
        /// Plates are compared by letters and digits only, so a typed "LSPD042" finds "LSPD 042".
        /// </summary>
        private static Vehicle FindLiveVehicleByPlate(string plate)
        {
            // A plate that normalises to blank returns null without scanning. Otherwise every
            // world vehicle is checked and the first match is returned; an exception during the
            // scan returns null.
            string wanted = NormalizeCadPlate(plate);
            if (string.IsNullOrWhiteSpace(wanted))
                return null;

            try
            {
                foreach (Vehicle vehicle in Rage.World.GetAllVehicles())
                {
                    if (SafeEntity.Exists(vehicle) && string.Equals(NormalizeCadPlate(vehicle.LicensePlate), wanted, StringComparison.OrdinalIgnoreCase))
                        return vehicle;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Asks the records provider (native as fallback) who each live ped other than the player
        /// is, and returns the first whose full name is the typed name.
        /// </summary>
        private CompuProPedRecord FindLivePedRecordByName(string name, out Ped ped)
        {
            // ped is null unless a match is found. Every live ped is queried through the provider,
            // one by one, so the cost grows with the number of peds in the world.
            ped = null;
            string wanted = NormalizeSubjectName(name);
            if (string.IsNullOrWhiteSpace(wanted))
                return null;

            try
            {
                Ped player = Game.LocalPlayer.Character;
                foreach (Ped candidate in Rage.World.GetAllPeds())
                {
                    // The player's own character is skipped so a search never resolves to the
                    // officer.
                    if (!SafeEntity.Exists(candidate) || candidate == player)
                        continue;

                    CompuProPedRecord record = null;
                    try
                    {
                        // The provider call is wrapped per candidate, so one ped that throws falls
                        // back to the native provider instead of ending the scan.
                        if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                            record = _context.Providers.RecordsProvider.GetPedRecord(candidate);
                    }
                    catch
                    {
                    }

                    if (record == null)
                        record = new NativeRecordsProvider().GetPedRecord(candidate);
                    // Records judged empty by IsEmptyPersonRecord are skipped before any name
                    // comparison.
                    if (record == null || IsEmptyPersonRecord(record))
                        continue;

                    // The normalised typed name is compared with the record's full name through
                    // IsSameSubject. The scan stops at the first ped that matches.
                    if (IsSameSubject(wanted, record.FullName))
                    {
                        ped = candidate;
                        return record;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// One line listing the linked context, with "none" for each empty slot, e.g. "Person: none
        /// Vehicle: ABC123   Firearm: none".
        /// </summary>
        private string BuildLinkedRecordSummary()
        {
            string person = _recordContext.CurrentPerson == null ? "Person: none" : "Person: " + SafeText(_recordContext.CurrentPerson.FullName);
            string vehicle = _recordContext.CurrentVehicle == null ? "Vehicle: none" : "Vehicle: " + SafeText(_recordContext.CurrentVehicle.Plate);
            string firearm = _recordContext.CurrentFirearm == null ? "Firearm: none" : "Firearm: " + SafeText(_recordContext.CurrentFirearm.SerialNumber);
            return person + "   " + vehicle + "   " + firearm;
        }

        /// <summary>
        /// Runs a typed plate search. A live world vehicle with that plate wins; its record is
        /// cached, set on _recordContext and logged. Next comes a cache match, which is set and
        /// logged but not re-cached. Last is the placeholder, which is neither cached, linked nor
        /// logged. A blank plate returns null.
        /// </summary>
        private CompuProVehicleRecord ResolveManualPlateLookup(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate))
                return null;

            Vehicle liveVehicle = FindLiveVehicleByPlate(plate);
            if (SafeEntity.Exists(liveVehicle))
            {
                CompuProVehicleRecord liveResult = null;
                try
                {
                    if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                    {
                        // The live vehicle's own plate is passed, not the typed text, so provider
                        // lookups use the plate exactly as the game reports it.
                        liveResult = _context.Providers.RecordsProvider.GetVehicleRecord(liveVehicle, liveVehicle.LicensePlate, null);
                    }
                }
                catch
                {
                }

                if (liveResult == null)
                {
                    liveResult = new NativeRecordsProvider().GetVehicleRecord(liveVehicle, liveVehicle.LicensePlate, null);
                }

                // The provider's plate is kept when it has one; otherwise the live vehicle's plate
                // is used.
                liveResult.Plate = string.IsNullOrWhiteSpace(liveResult.Plate) ? liveVehicle.LicensePlate : liveResult.Plate;
                liveResult.HasActiveVehicle = true;
                liveResult.Vehicle = liveVehicle;
                liveResult.Notes = "Manual plate search matched a live vehicle. Provider context lookup applied.";

                CacheVehicleRecordIfUseful(liveResult);
                _recordContext.SetVehicle(liveResult);

                try
                {
                    // Logged after caching and linking, so a history failure leaves the record
                    // linked and cached.
                    _context.DataStore.AddShiftHistory("Vehicle", "Vehicle search", liveResult.Plate + " - " + liveResult.Model, liveResult.OwnerName, liveResult.Plate, null, null);
                }
                catch
                {
                }

                return liveResult;
            }

            CompuProVehicleRecord cached = FindCachedVehicleRecord(plate);
            if (cached != null)
            {
                // Notes are replaced on the cached record before it is linked, so the page shows
                // that the match came from the cache.
                cached.Notes = "Manual plate search matched CompuPro's learned record cache.";
                _recordContext.SetVehicle(cached);

                try
                {
                    _context.DataStore.AddShiftHistory("Vehicle", "Vehicle cache search", cached.Plate + " - " + cached.Model, cached.OwnerName, cached.Plate, null, null);
                }
                catch
                {
                }

                return cached;
            }

            return CreateManualVehicleLookupRecord(plate);
        }

        /// <summary>
        /// Runs a typed name search. A live ped is tried first, then the cache, then a placeholder.
        /// Every branch records the name in _recentPersonSearches, but only the live and cache
        /// branches set _recordContext and write shift history, and only the live branch caches. A
        /// blank name returns null.
        /// </summary>
        private CompuProPedRecord ResolveManualPersonLookup(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            Ped liveMatchedPed;
            CompuProPedRecord liveMatch = FindLivePedRecordByName(name, out liveMatchedPed);
            if (liveMatch != null)
            {
                // The matched ped is attached to the record so DrawPedPhotoPanel, which reads the
                // record's Ped, can show its headshot.
                liveMatch.Ped = liveMatchedPed;
                liveMatch.Notes = "Manual name search matched a nearby live ped. Provider context lookup applied.";

                CachePedRecordIfUseful(liveMatch);
                _recordContext.SetPerson(liveMatch);
                // The record's full name is added as returned by the provider, not the text the
                // user typed.
                AddRecent(_recentPersonSearches, liveMatch.FullName);

                try
                {
                    _context.DataStore.AddShiftHistory("Person", "Person search", liveMatch.FullName, liveMatch.FullName, null, null, null);
                }
                catch
                {
                }

                return liveMatch;
            }

            CompuProPedRecord cached = FindCachedPedRecord(name);
            if (cached != null)
            {
                cached.Notes = "Manual name search matched CompuPro's learned record cache.";
                _recordContext.SetPerson(cached);
                AddRecent(_recentPersonSearches, cached.FullName);

                try
                {
                    _context.DataStore.AddShiftHistory("Person", "Person cache search", cached.FullName, cached.FullName, null, null, null);
                }
                catch
                {
                }

                return cached;
            }

            // The placeholder's trimmed name is added to recent searches even though nothing was
            // found.
            CompuProPedRecord placeholder = CreateManualPedLookupRecord(name);
            if (placeholder != null)
                AddRecent(_recentPersonSearches, placeholder.FullName);
            return placeholder;
        }
    }
}
