/*
 * Handles selections in the pause-mode CompuPro menus and builds the rows those menus show. Each
 * handler reads the chosen item's text and compares it with exact labels. It runs the matching
 * action, then usually rebuilds and reshows a menu so the screen reflects the change. Several
 * actions only open keyboard input through BeginPauseKeyboardInput under a field key such as
 * "PlateSearch" or "PauseCaseAttachment:<source>". Lookups share the manual lookup fields,
 * _recordContext and _lastCadStatus. Row builders write prefixes such as "Alert: " and "Resolve
 * Case: " that the alerts and court handlers later match and pass to ExtractPauseMenuValue.
 */
using System;
using System.Collections.Generic;

using PatrolSuite.CAD.Models;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Providers.Records;

using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using CourtCaseRecord = PatrolSuite.Data.CourtCaseRecord;

namespace PatrolSuite.CAD {
    public sealed partial class CadController {
        /// <summary>
        /// Matches the traffic stop menu's labels exactly and case-sensitively. A null item becomes
        /// empty text, which matches no branch, so nothing happens. The open actions move to the
        /// vehicle or person menu. The evidence and attachment actions stay on this menu, because
        /// they only start input and the menu is rebuilt and reshown around it.
        /// </summary>
        private void OnPauseTrafficStopMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            // The record is opened before the vehicle menu is refreshed, so the rebuilt menu shows
            // the newly selected plate rather than the previous one.
            if (text == "Open Stop Vehicle Record") {
                PauseOpenTrafficStopPlate();
                RefreshPauseVehicleMenu();
                ShowPauseMenu(_pauseVehicleMenu);
            } else if (text == "Open Stop Subject Record") {
                PauseOpenTrafficStopSubject();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
            } else if (text == "Add Narcotics Evidence") {
                PauseAddEvidence("Narcotics");
                RefreshPauseTrafficStopMenu();
                ShowPauseMenu(_pauseTrafficStopMenu);
            } else if (text == "Add Weapon Evidence") {
                PauseAddEvidence("Weapon");
                RefreshPauseTrafficStopMenu();
                ShowPauseMenu(_pauseTrafficStopMenu);
            } else if (text == "Add Other Evidence") {
                PauseAddEvidence("Other Evidence");
                RefreshPauseTrafficStopMenu();
                ShowPauseMenu(_pauseTrafficStopMenu);
            } else if (text == "Attach Stop To Case File") {
                // The source text "Traffic Stop Session" becomes part of the input field key and
                // of the prefilled attachment note built in PauseAddCaseAttachment.
                PauseAddCaseAttachment("Traffic Stop Session");
                RefreshPauseTrafficStopMenu();
                ShowPauseMenu(_pauseTrafficStopMenu);
            } else if (text == "Back") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            }
        }
        /// <summary>
        /// Evidence menu dispatch. Every add branch passes a fixed category and returns to this
        /// same menu. Some categories differ from their labels, for example "Add Paraphernalia"
        /// records "Drug Paraphernalia" and "Add Other" records "Other Evidence".
        /// </summary>
        private void OnPauseEvidenceMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Add Narcotics") {
                PauseAddEvidence("Narcotics");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Add Weapon") {
                PauseAddEvidence("Weapon");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Add Stolen Property") {
                PauseAddEvidence("Stolen Property");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Add Paraphernalia") {
                PauseAddEvidence("Drug Paraphernalia");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Add Open Container") {
                PauseAddEvidence("Open Container");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Add Other") {
                PauseAddEvidence("Other Evidence");
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
            } else if (text == "Back") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            }
        }
        /// <summary>
        /// Pure navigation. Each branch refreshes the target menu before showing it, so the menu is
        /// built from current store data rather than from whatever it held when last opened.
        /// </summary>
        private void OnPauseReportsMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Citation Writer") {
                RefreshPauseCitationMenu();
                ShowPauseMenu(_pauseCitationMenu);
            } else if (text == "Arrest Report") {
                RefreshPauseArrestMenu();
                ShowPauseMenu(_pauseArrestMenu);
            } else if (text == "Court System") {
                RefreshPauseCourtMenu();
                ShowPauseMenu(_pauseCourtMenu);
            } else if (text == "Case Files") {
                RefreshPauseCaseFilesMenu();
                ShowPauseMenu(_pauseCaseFilesMenu);
            } else if (text == "Shift History") {
                RefreshPauseShiftHistoryMenu();
                ShowPauseMenu(_pauseShiftHistoryMenu);
            } else if (text == "Back") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            }
        }
        /// <summary>
        /// Citation writer dispatch. Offense search and note editing only open keyboard input,
        /// while submitting and attaching act at once. After each action the citation menu is
        /// rebuilt so the selected offenses and status stay current.
        /// </summary>
        private void OnPauseCitationMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Add Offense By Search") {
                PauseAddCitationOffenseBySearch();
                RefreshPauseCitationMenu();
                ShowPauseMenu(_pauseCitationMenu);
            } else if (text == "Edit Citation Notes") {
                PauseEditCitationNotes();
                RefreshPauseCitationMenu();
                ShowPauseMenu(_pauseCitationMenu);
            } else if (text == "Attach Latest RoadWatch Evidence") {
                AttachLatestRoadWatchEvidenceToCitation();
                RefreshPauseCitationMenu();
                ShowPauseMenu(_pauseCitationMenu);
            } else if (text == "Clear Selected Offenses") {
                _citationSelectedOffenses.Clear();
                _lastCadStatus = "Selected citation offenses cleared.";
                RefreshPauseCitationMenu();
            } else if (text == "Submit Citation") {
                SubmitCitation();
                RefreshPauseCitationMenu();
                ShowPauseMenu(_pauseCitationMenu);
            } else if (text == "Back") {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
            }
        }
        /// <summary>
        /// Arrest report dispatch, built the same way as the citation handler but working on
        /// _arrestSelectedCharges and the arrest narrative.
        /// </summary>
        private void OnPauseArrestMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Add Charge By Search") {
                PauseAddArrestChargeBySearch();
                RefreshPauseArrestMenu();
                ShowPauseMenu(_pauseArrestMenu);
            } else if (text == "Edit Arrest Narrative") {
                PauseEditArrestNarrative();
                RefreshPauseArrestMenu();
                ShowPauseMenu(_pauseArrestMenu);
            } else if (text == "Clear Selected Charges") {
                _arrestSelectedCharges.Clear();
                _lastCadStatus = "Selected arrest charges cleared.";
                RefreshPauseArrestMenu();
            } else if (text == "Submit Arrest Report") {
                SubmitArrestReport();
                RefreshPauseArrestMenu();
                ShowPauseMenu(_pauseArrestMenu);
            } else if (text == "Back") {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
            }
        }
        /// <summary>
        /// The court menu mixes fixed actions with per-case rows. The toggle flips between pending
        /// and resolved filters, and the refresh rebuilds the list for the new filter.
        /// </summary>
        private void OnPauseCourtMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Toggle Pending / Resolved") {
                CyclePauseCourtTab();
                RefreshPauseCourtMenu();
            } else if (text.StartsWith("Resolve Case:", StringComparison.OrdinalIgnoreCase)) {
                PauseResolveCourtCase(text);
                RefreshPauseCourtMenu();
            } else if (text == "Back") {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
            }
        }
        private void OnPauseCaseFilesMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Attach Current Context To Case") {
                PauseAddCaseAttachment("Case Files");
                RefreshPauseCaseFilesMenu();
                ShowPauseMenu(_pauseCaseFilesMenu);
            } else if (text == "Back") {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
            }
        }
        /// <summary>
        /// The filter only changes the tab field. RefreshPauseShiftHistoryMenu then rebuilds the
        /// menu for the new tab.
        /// </summary>
        private void OnPauseShiftHistoryMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Cycle History Filter") {
                CyclePauseShiftHistoryTab();
                RefreshPauseShiftHistoryMenu();
            } else if (text == "Back") {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
            }
        }
        /// <summary>
        /// "Refresh Dashboard" and "Back" do the same thing: both rebuild and show the main menu.
        /// "Close CompuPro" calls Close and opens no menu.
        /// </summary>
        private void OnPauseSystemMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text == "Refresh Dashboard") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            } else if (text == "Close CompuPro") {
                Close();
            } else if (text == "Back") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            }
        }
        /// <summary>
        /// Alert rows are written by AddPauseAlertItems as "Alert: " plus the plate. Selecting one
        /// opens that plate and moves to the vehicle menu.
        /// </summary>
        private void OnPauseAlertsMenuItemSelect(UIMenu sender, UIMenuItem item, int index) {
            string text = item == null ? string.Empty : item.Text;
            if (text.StartsWith("Alert:", StringComparison.OrdinalIgnoreCase)) {
                PauseOpenAlertPlate(text);
                RefreshPauseVehicleMenu();
                ShowPauseMenu(_pauseVehicleMenu);
            } else if (text == "Back") {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
            }
        }
        /// <summary>
        /// Builds the line "rank / callsign / #badge" from config. Each part falls back when blank
        /// and is shortened to 18, 18 and 10 characters. For example, a blank rank with callsign
        /// "1-ADAM-12" and badge "447" gives "Officer / 1-ADAM-12 / #447".
        /// </summary>
        private string GetPauseOfficerIdentityLine() {
            return Shorten(SafePauseValue(_context.Config.PatrolLinkCad.OfficerRank, "Officer"), 18) + " / " +
                   Shorten(SafePauseValue(_context.Config.PatrolLinkCad.OfficerCallsign, "Unit"), 18) + " / #" +
                   Shorten(SafePauseValue(_context.Config.PatrolLinkCad.OfficerBadgeNumber, "Badge"), 10);
        }
        /// <summary>
        /// Clears the first CAD ALPR alert whose plate matches, ignoring case, then stops, so a
        /// second alert with the same plate stays. A blank plate or no match changes nothing, and
        /// the status is not updated.
        /// </summary>
        private void PauseClearAlertPlate(string plate) {
            if (string.IsNullOrWhiteSpace(plate)) return;
            List<AlprHitRecord> alerts = GetCadAlprAlerts();
            for (int i = 0; i < alerts.Count; i++) {
                AlprHitRecord hit = alerts[i];
                if (hit != null && string.Equals(hit.Plate, plate, StringComparison.OrdinalIgnoreCase)) {
                    ClearAlprAlert(hit);
                    _lastCadStatus = "Pause ALPR hit cleared: " + SafePauseValue(plate, "UNKNOWN") + ".";
                    return;
                }
            }
        }
        /// <summary>
        /// Plate input is prefilled with the last manual plate and capped at 12 characters. The
        /// person and firearm searches below use caps of 32 and 24, matching the lengths those
        /// lookups are cleaned to elsewhere in this file.
        /// </summary>
        private void PauseSearchPlate() {
            BeginPauseKeyboardInput("PlateSearch", _manualPlateLookup ?? string.Empty, 12, "Type a plate number, then press ENTER.");
        }
        private void PauseSearchPerson() {
            BeginPauseKeyboardInput("PersonSearch", _manualPersonLookup ?? string.Empty, 32, "Type a person name, then press ENTER.");
        }
        private void PauseSearchFirearm() {
            BeginPauseKeyboardInput("FirearmSearch", _manualFirearmLookup ?? string.Empty, 24, "Type a firearm serial number, then press ENTER.");
        }
        /// <summary>
        /// The category is passed straight to BeginSeizedEvidenceInput. Every pause menu that adds
        /// evidence goes through this one call.
        /// </summary>
        private void PauseAddEvidence(string category) {
            BeginSeizedEvidenceInput(category);
        }
        /// <summary>
        /// Opens input first, then sets the status line. A blank status falls back to a generic
        /// "input opened" message, so the status line always changes.
        /// </summary>
        private void BeginPauseKeyboardInput(string field, string currentValue, int maxLength, string status) {
            BeginKeyboardInput(field, currentValue, maxLength);
            _lastCadStatus = string.IsNullOrWhiteSpace(status) ? "CompuPro input opened." : status;
        }
        /// <summary>
        /// Opens the owner of the current vehicle lookup as a person lookup. Without a vehicle or
        /// owner name it returns silently. The name and recent-search list are updated even when
        /// resolution fails; only _recordContext waits for a resolved record.
        /// </summary>
        private void PauseOpenVehicleOwner() {
            CompuProVehicleRecord vehicle = GetVehicleLookupRecord();
            if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.OwnerName)) return;
            _manualPersonLookup = vehicle.OwnerName;
            _manualPedLookupRecord = ResolveManualPersonLookup(vehicle.OwnerName);
            if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            AddRecent(_recentPersonSearches, vehicle.OwnerName);
            _lastCadStatus = "Vehicle owner opened in Pause mode.";
        }
        /// <summary>
        /// Same flow as the vehicle owner method, but the name comes from the firearm lookup's
        /// registered owner.
        /// </summary>
        private void PauseOpenFirearmOwner() {
            CompuProFirearmRecord firearm = GetFirearmLookupRecord();
            if (firearm == null || string.IsNullOrWhiteSpace(firearm.RegisteredOwner)) return;
            _manualPersonLookup = firearm.RegisteredOwner;
            _manualPedLookupRecord = ResolveManualPersonLookup(firearm.RegisteredOwner);
            if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            AddRecent(_recentPersonSearches, firearm.RegisteredOwner);
            _lastCadStatus = "Firearm owner opened in Pause mode.";
        }
        /// <summary>
        /// Refreshes the traffic stop session first so the plate read next is current. Without a
        /// plate it shows a short subtitle and leaves all lookup state unchanged.
        /// </summary>
        private void PauseOpenTrafficStopPlate() {
            RefreshTrafficStopSessionContext();
            if (string.IsNullOrWhiteSpace(_trafficStopSessionPlate)) {
                Game.DisplaySubtitle("No active traffic stop plate is available.", 1200);
                return;
            }

            // The plate is cleaned to 12 characters and uppercased, matching manual plate
            // searches, so the recent list and lookups see one form of each plate.
            _manualPlateLookup = CleanRuntimeString(_trafficStopSessionPlate, 12).ToUpperInvariant();
            // Clears the hit-based lookup so the vehicle menu does not keep showing an earlier
            // ALPR hit instead of this manually resolved plate.
            _activeVehicleLookupHit = null;
            _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
            if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
            AddRecent(_recentVehicleSearches, _manualPlateLookup);
            _lastCadStatus = "Traffic stop plate opened: " + _manualPlateLookup + ".";
        }
        private void PauseOpenTrafficStopSubject() {
            RefreshTrafficStopSessionContext();
            CompuProPedRecord subject = null;
            // Any exception while resolving the subject is swallowed and treated as no subject,
            // which leads to the "ID pending" subtitle below.
            try { subject = ResolveTrafficStopSessionSubjectRecord(); } catch { }
            if (subject == null || string.IsNullOrWhiteSpace(subject.FullName)) {
                Game.DisplaySubtitle("Traffic stop subject is still ID pending.", 1200);
                return;
            }

            _manualPersonLookup = subject.FullName;
            // The resolved record is used directly rather than looked up again by name, so the
            // opened person is exactly the stop subject.
            _manualPedLookupRecord = subject;
            _recordContext.SetPerson(subject);
            AddRecent(_recentPersonSearches, subject.FullName);
            _lastCadStatus = "Traffic stop subject opened: " + subject.FullName + ".";
        }
        /// <summary>
        /// Opens a plate taken from a recent-search item's text. It follows the traffic stop plate
        /// path but does not write a status message.
        /// </summary>
        private void PauseOpenRecentPlate(string text) {
            string value = ExtractPauseMenuValue(text);
            if (string.IsNullOrWhiteSpace(value)) return;
            _manualPlateLookup = CleanRuntimeString(value, 12).ToUpperInvariant();
            _activeVehicleLookupHit = null;
            _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
            if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
            AddRecent(_recentVehicleSearches, _manualPlateLookup);
        }
        private void PauseOpenRecentPerson(string text) {
            string value = ExtractPauseMenuValue(text);
            if (string.IsNullOrWhiteSpace(value)) return;
            _manualPersonLookup = CleanRuntimeString(value, 32);
            _manualPedLookupRecord = ResolveManualPersonLookup(_manualPersonLookup);
            if (_manualPedLookupRecord != null) _recordContext.SetPerson(_manualPedLookupRecord);
            AddRecent(_recentPersonSearches, _manualPersonLookup);
        }
        /// <summary>
        /// Unlike plates and persons, a reopened firearm serial is not added back to a
        /// recent-search list.
        /// </summary>
        private void PauseOpenRecentFirearm(string text) {
            string value = ExtractPauseMenuValue(text);
            if (string.IsNullOrWhiteSpace(value)) return;
            _manualFirearmLookup = CleanRuntimeString(value, 24).ToUpperInvariant();
            _manualFirearmLookupRecord = ResolveManualFirearmLookup(_manualFirearmLookup);
            if (_manualFirearmLookupRecord != null) _recordContext.SetFirearm(_manualFirearmLookupRecord);
        }
        /// <summary>
        /// Matches the plate from an alert row against up to 20 recent ALPR hits. Both sides are
        /// cleaned to 12 characters and uppercased before comparing. A match opens the full hit;
        /// otherwise, or if the store throws, the plate falls back to a plain manual lookup with no
        /// status message.
        /// </summary>
        private void PauseOpenAlertPlate(string text) {
            string plate = ExtractPauseMenuValue(text);
            if (string.IsNullOrWhiteSpace(plate)) return;
            AlprHitRecord hit = null;
            try {
                List<AlprHitRecord> hits = _context.DataStore.GetRecentAlprHits(Game.GameTime, 20);
                for (int i = 0; i < hits.Count; i++) {
                    AlprHitRecord candidate = hits[i];
                    if (candidate == null) continue;
                    if (string.Equals(CleanRuntimeString(candidate.Plate, 12).ToUpperInvariant(), CleanRuntimeString(plate, 12).ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)) {
                        hit = candidate;
                        break;
                    }
                }
            } catch {
                hit = null;
            }
            if (hit != null) {
                OpenVehicleLookupFromHit(hit);
                _lastCadStatus = "Pause alert opened: " + SafePauseValue(hit.Plate, "UNKNOWN") + ".";
            } else {
                _manualPlateLookup = CleanRuntimeString(plate, 12).ToUpperInvariant();
                _manualVehicleLookupRecord = ResolveManualPlateLookup(_manualPlateLookup);
                if (_manualVehicleLookupRecord != null) _recordContext.SetVehicle(_manualVehicleLookupRecord);
            }
        }
        /// <summary>
        /// Offense search text is capped at 64 characters and prefilled with the previous search.
        /// The status tells the user where results will appear.
        /// </summary>
        private void PauseAddCitationOffenseBySearch() {
            BeginPauseKeyboardInput("CitationReportSearch", _citationReportSearch ?? string.Empty, 64, "Search citation offenses. Results will appear in the Reports tab.");
        }
        private void PauseAddArrestChargeBySearch() {
            BeginPauseKeyboardInput("ArrestReportSearch", _arrestReportSearch ?? string.Empty, 64, "Search arrest charges. Results will appear in the Reports tab.");
        }
        /// <summary>
        /// Notes and the arrest narrative allow up to 600 characters and start from the current
        /// text, so editing adds to rather than replaces what was written.
        /// </summary>
        private void PauseEditCitationNotes() {
            BeginPauseKeyboardInput("CitationNotes", _citationNotes ?? string.Empty, 600, "Edit citation notes, then press ENTER.");
        }
        private void PauseEditArrestNarrative() {
            BeginPauseKeyboardInput("ArrestNotes", _arrestNotes ?? string.Empty, 600, "Edit arrest narrative, then press ENTER.");
        }
        /// <summary>
        /// The officer note starts empty with a 240-character cap. The text is later saved through
        /// SavePauseOfficerNote against the current context.
        /// </summary>
        private void PauseAddOfficerNote() {
            BeginPauseKeyboardInput("PauseOfficerNote", string.Empty, 240, "Add an officer note to the selected Pause context.");
        }
        /// <summary>
        /// The source, cut to 24 characters, becomes part of the field key after a colon and the
        /// prefilled note. For example, "Case Files" gives the key "PauseCaseAttachment:Case Files"
        /// and the text "Attached from Case Files context."
        /// </summary>
        private void PauseAddCaseAttachment(string source) {
            BeginPauseKeyboardInput("PauseCaseAttachment:" + CleanRuntimeString(source, 24), "Attached from " + CleanRuntimeString(source, 24) + " context.", 600, "Attach the current context to a case file.");
        }
        /// <summary>
        /// Tags the note with the current context from GetPauseContextValues and the configured
        /// callsign. A store failure shows a subtitle and leaves the status line unchanged.
        /// </summary>
        private void SavePauseOfficerNote(string note) {
            try {
                string person;
                string plate;
                string firearm;
                string subject;
                GetPauseContextValues(out person, out plate, out firearm, out subject);
                _context.DataStore.AddOfficerNote("Pause Computer", subject, person, plate, firearm, note, _context.Config.PatrolLinkCad.OfficerCallsign);
                _lastCadStatus = "Pause note saved for " + Shorten(subject, 42) + ".";
            } catch {
                Game.DisplaySubtitle("CompuPro could not save that note.", 1200);
            }
        }
        /// <summary>
        /// The source is cleaned to 32 characters here, while PauseAddCaseAttachment cut it to 24,
        /// so a source passed through that path is never shortened further.
        /// </summary>
        private void SavePauseCaseAttachment(string source, string note) {
            try {
                string person;
                string plate;
                string firearm;
                string subject;
                GetPauseContextValues(out person, out plate, out firearm, out subject);
                _context.DataStore.AddCaseAttachment(CleanRuntimeString(source, 32), person, plate, firearm, subject, note);
                _lastCadStatus = "Pause case attachment saved for " + Shorten(subject, 42) + ".";
            } catch {
                Game.DisplaySubtitle("CompuPro could not save that case attachment.", 1200);
            }
        }
        /// <summary>
        /// For each kind of record it prefers _recordContext, then the manual lookup, then the
        /// lookup getter. The subject is the person, else the plate, else the serial, else
        /// "CompuPro Context". For example, with no person but plate "ABC123", the subject is
        /// "ABC123". An exception leaves the defaults as they were.
        /// </summary>
        private void GetPauseContextValues(out string person, out string plate, out string firearm, out string subject) {
            person = string.Empty;
            plate = string.Empty;
            firearm = string.Empty;
            subject = "CompuPro Context";
            try {
                CompuProPedRecord pedRecord = _recordContext.CurrentPerson ?? _manualPedLookupRecord ?? GetPedLookupRecord();
                CompuProVehicleRecord vehicleRecord = _recordContext.CurrentVehicle ?? _manualVehicleLookupRecord ?? GetVehicleLookupRecord();
                CompuProFirearmRecord firearmRecord = _recordContext.CurrentFirearm ?? _manualFirearmLookupRecord ?? GetFirearmLookupRecord();
                if (pedRecord != null && !string.IsNullOrWhiteSpace(pedRecord.FullName)) person = pedRecord.FullName;
                if (vehicleRecord != null && !string.IsNullOrWhiteSpace(vehicleRecord.Plate)) plate = vehicleRecord.Plate;
                if (firearmRecord != null && !string.IsNullOrWhiteSpace(firearmRecord.SerialNumber)) firearm = firearmRecord.SerialNumber;
                if (!string.IsNullOrWhiteSpace(person)) subject = person;
                else if (!string.IsNullOrWhiteSpace(plate)) subject = plate;
                else if (!string.IsNullOrWhiteSpace(firearm)) subject = firearm;
            } catch {
            }
        }
        /// <summary>
        /// Two-state toggle. Any value other than "Pending", including null, becomes "Pending".
        /// </summary>
        private void CyclePauseCourtTab() {
            if (string.Equals(_activeCourtTab, "Pending", StringComparison.OrdinalIgnoreCase)) _activeCourtTab = "Resolved";
            else _activeCourtTab = "Pending";
        }
        /// <summary>
        /// Cycles All, Searches, Reports, Court and back to All. Any unrecognized or null value
        /// resets to "All".
        /// </summary>
        private void CyclePauseShiftHistoryTab() {
            if (string.Equals(_activeShiftHistoryTab, "All", StringComparison.OrdinalIgnoreCase)) _activeShiftHistoryTab = "Searches";
            else if (string.Equals(_activeShiftHistoryTab, "Searches", StringComparison.OrdinalIgnoreCase)) _activeShiftHistoryTab = "Reports";
            else if (string.Equals(_activeShiftHistoryTab, "Reports", StringComparison.OrdinalIgnoreCase)) _activeShiftHistoryTab = "Court";
            else _activeShiftHistoryTab = "All";
        }
        /// <summary>
        /// Resolves by the id taken from the item text. A store exception is swallowed silently,
        /// and the status changes only when resolution succeeds.
        /// </summary>
        private void PauseResolveCourtCase(string text) {
            string caseId = ExtractPauseMenuValue(text);
            if (string.IsNullOrWhiteSpace(caseId)) return;
            try {
                _context.DataStore.ResolveCourtCase(caseId);
                _lastCadStatus = "Court case resolved: " + caseId + ".";
            } catch {
            }
        }
        /// <summary>
        /// "~b~" is the game's blue text color token. The header is still a normal item, but its
        /// text matches no handler branch, so selecting it does nothing.
        /// </summary>
        private void AddPauseHeader(UIMenu menu, string text) {
            if (menu == null) return;
            menu.AddItem(new UIMenuItem("~b~" + text, "Section header."));
        }
        /// <summary>
        /// Writes "label: value", with the value falling back to "None" and shortened to 54
        /// characters. These rows never match a handler's action labels, so they are display-only.
        /// </summary>
        private void AddPauseInfo(UIMenu menu, string label, string value, string description) {
            if (menu == null) return;
            menu.AddItem(new UIMenuItem(label + ": " + Shorten(SafePauseValue(value, "None"), 54), SafePauseValue(description, string.Empty)));
        }
        /// <summary>
        /// The text must stay exactly "Back", because every selection handler compares against that
        /// literal.
        /// </summary>
        private void AddPauseBack(UIMenu menu) {
            if (menu == null) return;
            menu.AddItem(new UIMenuItem("Back", "Return to the previous CompuPro menu."));
        }
        /// <summary>
        /// If the store throws, the empty list remains and the "None" placeholder is shown. Each
        /// real hit becomes "Alert: " plus its plate, with status, vehicle and camera in the
        /// description. A blank plate shows as "UNKNOWN", which is then what the alerts handler
        /// looks up.
        /// </summary>
        private void AddPauseAlertItems(UIMenu menu, int max) {
            List<AlprHitRecord> hits = new List<AlprHitRecord>();
            try { hits = _context.DataStore.GetRecentAlprHits(Game.GameTime, max); } catch { }
            if (hits.Count == 0) {
                AddPauseInfo(menu, "Alerts", "None", "ALPR/RoadWatch alert cards will appear here when available.");
                return;
            }

            for (int i = 0; i < hits.Count; i++) {
                AlprHitRecord hit = hits[i];
                if (hit == null) continue;
                string plate = SafePauseValue(hit.Plate, "UNKNOWN");
                menu.AddItem(new UIMenuItem("Alert: " + plate, SafePauseValue(hit.ReturnStatus, "ALPR Alert") + " | " + GetVehicleDisplayName(hit) + " | " + SafePauseValue(hit.Camera, "Camera")));
            }
        }
        /// <summary>
        /// Lists up to max cached vehicles as "Cached Plate: " rows and skips entries with no
        /// plate. An empty result shows a placeholder. A store exception adds nothing at all, not
        /// even the placeholder.
        /// </summary>
        private void AddRecentVehicleCacheItems(UIMenu menu, int max) {
            try {
                List<CachedVehicleRecord> stored = _context.DataStore.GetRecentVehicleCache(max);
                if (stored.Count == 0) {
                    AddPauseInfo(menu, "Cached Plates", "None", "Recent provider/manual vehicle records will appear here.");
                    return;
                }
                for (int i = 0; i < stored.Count; i++) {
                    CachedVehicleRecord item = stored[i];
                    if (item == null || string.IsNullOrWhiteSpace(item.Plate)) continue;
                    menu.AddItem(new UIMenuItem("Cached Plate: " + item.Plate, SafePauseValue(item.Model, "Unknown vehicle") + " | " + SafePauseValue(item.OwnerName, "Unknown owner") + " | " + SafePauseValue(item.Flags, "Clear")));
                }
            } catch {
            }
        }
        /// <summary>
        /// Person version of the cache listing. It skips entries without a full name and describes
        /// each by license and warrant status.
        /// </summary>
        private void AddRecentPedCacheItems(UIMenu menu, int max) {
            try {
                List<CachedPedRecord> stored = _context.DataStore.GetRecentPedCache(max);
                if (stored.Count == 0) {
                    AddPauseInfo(menu, "Cached People", "None", "Recent provider/manual person records will appear here.");
                    return;
                }
                for (int i = 0; i < stored.Count; i++) {
                    CachedPedRecord item = stored[i];
                    if (item == null || string.IsNullOrWhiteSpace(item.FullName)) continue;
                    menu.AddItem(new UIMenuItem("Cached Person: " + item.FullName, SafePauseValue(item.LicenseStatus, "Unknown license") + " | Warrant: " + SafePauseValue(item.WarrantStatus, "Unknown")));
                }
            } catch {
            }
        }
        /// <summary>
        /// Firearm version of the cache listing. It skips entries without a serial and shows weapon
        /// type, status and owner.
        /// </summary>
        private void AddRecentFirearmCacheItems(UIMenu menu, int max) {
            try {
                List<CachedFirearmRecord> stored = _context.DataStore.GetRecentFirearmCache(max);
                if (stored.Count == 0) {
                    AddPauseInfo(menu, "Cached Firearms", "None", "Recent firearm serial checks will appear here.");
                    return;
                }
                for (int i = 0; i < stored.Count; i++) {
                    CachedFirearmRecord item = stored[i];
                    if (item == null || string.IsNullOrWhiteSpace(item.SerialNumber)) continue;
                    menu.AddItem(new UIMenuItem("Cached Serial: " + item.SerialNumber, SafePauseValue(item.WeaponType, "Unknown weapon") + " | " + SafePauseValue(item.Status, "Unknown status") + " | Owner: " + SafePauseValue(item.RegisteredOwner, "Unknown")));
                }
            } catch {
            }
        }
        /// <summary>
        /// Reads the in-memory selection rather than the store, so it needs no try block. An empty
        /// list shows a hint pointing to the search action, and null entries are skipped.
        /// </summary>
        private void AddSelectedCitationItems(UIMenu menu) {
            if (_citationSelectedOffenses.Count == 0) {
                AddPauseInfo(menu, "Selected", "None", "Use Add Offense By Search to add citation offenses.");
                return;
            }
            for (int i = 0; i < _citationSelectedOffenses.Count; i++) {
                OffenseDefinition offense = _citationSelectedOffenses[i];
                if (offense == null) continue;
                AddPauseInfo(menu, "Offense", Shorten(offense.Name, 42), "Fine: $" + offense.Fine + " | Arrestable: " + (offense.Arrestable ? "Yes" : "No"));
            }
        }
        /// <summary>
        /// Charge rows show the fine and a "minimum - maximum" sentence range, each side falling
        /// back to "Unknown".
        /// </summary>
        private void AddSelectedArrestItems(UIMenu menu) {
            if (_arrestSelectedCharges.Count == 0) {
                AddPauseInfo(menu, "Selected", "None", "Use Add Charge By Search to add arrest charges.");
                return;
            }
            for (int i = 0; i < _arrestSelectedCharges.Count; i++) {
                ChargeDefinition charge = _arrestSelectedCharges[i];
                if (charge == null) continue;
                AddPauseInfo(menu, "Charge", Shorten(charge.Name, 42), "Fine: $" + charge.Fine + " | Sentence: " + SafePauseValue(charge.MinimumSentence, "Unknown") + " - " + SafePauseValue(charge.MaximumSentence, "Unknown"));
            }
        }
        /// <summary>
        /// Each count is the size of a request for up to 50 records, so it never shows more than 50
        /// even if more exist. Because all four run in one try, a failure part-way leaves the
        /// earlier rows and adds "Unavailable" after them.
        /// </summary>
        private void AddRecentReportSummaryItems(UIMenu menu) {
            try {
                AddPauseInfo(menu, "Recent Citations", _context.DataStore.GetRecentCitations(50).Count.ToString(), "Local citation reports saved this shift/runtime.");
                AddPauseInfo(menu, "Recent Arrests", _context.DataStore.GetRecentArrestReports(50).Count.ToString(), "Local arrest reports saved this shift/runtime.");
                AddPauseInfo(menu, "Court Cases", _context.DataStore.GetRecentCourtCases(50).Count.ToString(), "Local court case records available.");
                AddPauseInfo(menu, "Case Files", _context.DataStore.GetRecentCaseFiles(50).Count.ToString(), "Local case files/attachments available.");
            } catch {
                AddPauseInfo(menu, "Report Status", "Unavailable", "Runtime report data could not be read.");
            }
        }
        /// <summary>
        /// Citation rows show the offense, shortened to 44 characters, as the value. The
        /// description joins the person, plate and fine. Store failures add nothing.
        /// </summary>
        private void AddRecentCitationItems(UIMenu menu, int max) {
            try {
                List<CitationRecord> records = _context.DataStore.GetRecentCitations(max);
                if (records.Count == 0) {
                    AddPauseInfo(menu, "Citations", "None", "No citations have been saved yet.");
                    return;
                }
                for (int i = 0; i < records.Count; i++) {
                    CitationRecord r = records[i];
                    if (r == null) continue;
                    AddPauseInfo(menu, "Citation", Shorten(SafePauseValue(r.Offense, "Unknown offense"), 44), SafePauseValue(r.PersonName, "Unknown") + " | " + SafePauseValue(r.Plate, "No plate") + " | $" + r.Fine);
                }
            } catch {
            }
        }
        private void AddRecentArrestItems(UIMenu menu, int max) {
            try {
                List<ArrestReportRecord> records = _context.DataStore.GetRecentArrestReports(max);
                if (records.Count == 0) {
                    AddPauseInfo(menu, "Arrests", "None", "No arrest reports have been saved yet.");
                    return;
                }
                for (int i = 0; i < records.Count; i++) {
                    ArrestReportRecord r = records[i];
                    if (r == null) continue;
                    AddPauseInfo(menu, "Arrest", Shorten(SafePauseValue(r.Charge, "Unknown charge"), 44), SafePauseValue(r.PersonName, "Unknown") + " | " + SafePauseValue(r.Provider, "Unknown provider"));
                }
            } catch {
            }
        }
        /// <summary>
        /// Cases come from the active court tab's filter. Unresolved cases become selectable
        /// "Resolve Case: " plus id rows that the court handler acts on. Resolved ones become
        /// display-only info rows, so a case cannot be resolved twice from this menu.
        /// </summary>
        private void AddCourtCaseItems(UIMenu menu, int max) {
            try {
                List<CourtCaseRecord> records = GetCourtCasesForActiveTab(max);
                if (records.Count == 0) {
                    AddPauseInfo(menu, "Court Cases", "None", "No court cases match the current filter.");
                    return;
                }
                for (int i = 0; i < records.Count; i++) {
                    CourtCaseRecord r = records[i];
                    if (r == null) continue;
                    string description = SafePauseValue(r.Subject, "Unknown") + " / " + SafePauseValue(r.ChargeOrOffense, "Unknown") + " / " + SafePauseValue(r.Outcome, "Pending");
                    if (!r.Resolved) menu.AddItem(new UIMenuItem("Resolve Case: " + r.Id, description));
                    else AddPauseInfo(menu, "Resolved Case", SafePauseValue(r.Id, "CASE"), description);
                }
            } catch {
            }
        }
    }
}
