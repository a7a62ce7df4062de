/*
 * Builds the RAGENativeUI pages of the paused CompuPro computer and routes selections made on the
 * main, vehicle, person and firearm pages. Each Refresh method returns early when its menu field
 * is null, clears the menu, then appends headers, info rows and action items in a fixed order and
 * finishes with AddPauseBack. The selection handlers dispatch only on the selected item's text, by
 * exact match or by a prefix such as "Recent Plate:", so every label built here must stay
 * identical to the literal its handler tests. Most handlers run an action, rebuild the affected
 * page from the current lookup state and show it again. Page tracking goes through _activePage,
 * which some handlers and some Refresh methods set.
 */
using System;
using System.Collections.Generic;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        /// <summary>
        /// Rebuilds the person page from the current person lookup. It is called after every person
        /// action and whenever the page is opened from the main menu, the vehicle owner row or the
        /// firearm owner row.
        /// </summary>
        private void RefreshPausePersonMenu()
        {
            if (_pausePersonMenu == null)
            {
                return;
            }

            // Clearing first is what stops repeated refreshes from stacking duplicate rows,
            // because handlers refresh after every action.
            _pausePersonMenu.Clear();

            // The record is read once, so all detail rows come from one record. It may be null,
            // and AddPersonDetailItems turns null into a placeholder row.
            Providers.Records.CompuProPedRecord ped = GetPedLookupRecord();

            AddPauseHeader(_pausePersonMenu, "LOOKUP ACTIONS");
            // These three labels are matched exactly in OnPausePersonMenuItemSelect. Editing the
            // text here without editing the handler leaves the item doing nothing.
            _pausePersonMenu.AddItem(new UIMenuItem("Search Name", "Enter a name and run the configured CompuPro records provider lookup."));
            _pausePersonMenu.AddItem(new UIMenuItem("Open Traffic Stop Subject", "Use the active identified traffic stop subject if one is known."));
            _pausePersonMenu.AddItem(new UIMenuItem("Clear Person Context", "Clear the current manual person lookup."));

            AddPauseHeader(_pausePersonMenu, "CURRENT PERSON");
            AddPersonDetailItems(_pausePersonMenu, ped);

            AddPauseHeader(_pausePersonMenu, "PERSON ACTIONS");
            // The labels in this section are also matched exactly by the person handler. That
            // handler maps them to the PauseAddEvidence categories, the officer note and the
            // "Person" case attachment.
            _pausePersonMenu.AddItem(new UIMenuItem("Add Narcotics Evidence", "Attach a seized narcotics item to the active person/plate context."));
            _pausePersonMenu.AddItem(new UIMenuItem("Add Weapon Evidence", "Attach a seized weapon item to the active person/plate context."));
            _pausePersonMenu.AddItem(new UIMenuItem("Add Other Evidence", "Attach any other seized item to the active person/plate context."));
            _pausePersonMenu.AddItem(new UIMenuItem("Add Officer Note", "Add a local CompuPro note to the active person/plate context."));
            _pausePersonMenu.AddItem(new UIMenuItem("Attach To Case File", "Attach the active person/plate context to a local case file."));

            AddPauseHeader(_pausePersonMenu, "RECENT PEOPLE");
            // Each of the three recent sources is asked for at most 6 entries. The handler opens
            // only rows whose text begins with "Recent Person:", "Identified Person:" or "Cached
            // Person:", so these prefix strings must stay in step with it.
            AddRecentPedCacheItems(_pausePersonMenu, 6);
            AddRecentPersonMenuItems(_pausePersonMenu, "Recent Person", _recentPersonSearches, 6);
            AddRecentPersonMenuItems(_pausePersonMenu, "Identified Person", _recentIdentifiedPeople, 6);

            AddPauseBack(_pausePersonMenu);
        }

        /// <summary>
        /// Writes the detail rows for one person record. A null record produces a single "No person
        /// record selected" row and nothing else. Otherwise seven rows are written, and each field
        /// goes through SafePauseValue with its own fallback text. Paired fields are joined with "
        /// / ". For example, if SafePauseValue substitutes the fallback for a blank value, a
        /// license status of "Valid" with no expiration shows as "Valid / No expiration".
        /// </summary>
        private void AddPersonDetailItems(UIMenu menu, Providers.Records.CompuProPedRecord ped)
        {
            if (ped == null)
            {
                AddPauseInfo(menu, "Person", "No person record selected", "Use Search Name or identify a traffic stop subject first.");
                return;
            }

            // The provider name goes into the row description rather than the value, so the value
            // column holds only the name.
            AddPauseInfo(menu, "Name", SafePauseValue(ped.FullName, "Unknown"), "Provider: " + SafePauseValue(ped.ProviderName, "Unknown"));
            AddPauseInfo(menu, "DOB / Gender", SafePauseValue(ped.DateOfBirth, "Unknown") + " / " + SafePauseValue(ped.Gender, "Unknown"), "Identity details returned by the provider.");
            AddPauseInfo(menu, "Address", SafePauseValue(ped.Address, "Unknown"), "Registered or generated address when available.");
            AddPauseInfo(menu, "License", SafePauseValue(ped.LicenseStatus, "Unknown") + " / " + SafePauseValue(ped.LicenseExpiration, "No expiration"), "Driver license status and expiration.");
            AddPauseInfo(menu, "Warrant", SafePauseValue(ped.WarrantStatus, "Unknown"), "Active warrant/wanted status if available.");
            AddPauseInfo(menu, "Alcohol / Drugs", SafePauseValue(ped.AlcoholStatus, "Unknown") + " / " + SafePauseValue(ped.DrugStatus, "Unknown"), "Provider impairment/probation style status where available.");
            AddPauseInfo(menu, "Notes", SafePauseValue(ped.Notes, "None"), "Provider/local notes for this person.");
        }

        /// <summary>
        /// Condenses a person record into one line with four fields separated by " | ". A null
        /// record returns a fixed sentence instead of a line of fallback values.
        /// </summary>
        private string BuildPersonPauseSummary(Providers.Records.CompuProPedRecord ped)
        {
            if (ped == null)
            {
                return "No person record selected.";
            }

            return
                "DOB: " + SafePauseValue(ped.DateOfBirth, "Unknown") +
                " | License: " + SafePauseValue(ped.LicenseStatus, "Unknown") +
                " | Warrant: " + SafePauseValue(ped.WarrantStatus, "Unknown") +
                " | Notes: " + SafePauseValue(ped.Notes, "None");
        }

        /// <summary>
        /// Rebuilds the firearm page in the same clear-then-append order as the person page. The
        /// detail rows come from the record returned by GetFirearmLookupRecord.
        /// </summary>
        private void RefreshPauseFirearmMenu()
        {
            if (_pauseFirearmMenu == null)
            {
                return;
            }

            _pauseFirearmMenu.Clear();

            Providers.Records.CompuProFirearmRecord firearm = GetFirearmLookupRecord();

            AddPauseHeader(_pauseFirearmMenu, "LOOKUP ACTIONS");
            _pauseFirearmMenu.AddItem(new UIMenuItem("Search Serial", "Enter a serial number and run the configured CompuPro records provider lookup."));
            _pauseFirearmMenu.AddItem(new UIMenuItem("Clear Firearm Context", "Clear the current firearm lookup."));

            AddPauseHeader(_pauseFirearmMenu, "CURRENT FIREARM");
            AddFirearmDetailItems(_pauseFirearmMenu, firearm);

            // The owner shortcut is added only when a record exists and has a non-blank registered
            // owner. The handler matches this row by its "Open Registered Owner:" prefix and calls
            // PauseOpenFirearmOwner without reading the name from the text, so shortening the name
            // to 30 characters does not affect which owner opens.
            if (firearm != null && !string.IsNullOrWhiteSpace(firearm.RegisteredOwner))
            {
                _pauseFirearmMenu.AddItem(new UIMenuItem("Open Registered Owner: " + Shorten(firearm.RegisteredOwner, 30), "Open the linked firearm owner record."));
            }

            AddPauseHeader(_pauseFirearmMenu, "RECENT FIREARMS");
            // Only cached firearm rows are listed here. The handler opens rows whose text starts
            // with "Cached Serial:".
            AddRecentFirearmCacheItems(_pauseFirearmMenu, 6);

            AddPauseBack(_pauseFirearmMenu);
        }

        /// <summary>
        /// Writes the firearm detail rows. A null record gives a single placeholder row, and
        /// otherwise six rows are written with per-field fallbacks. The "Found Context" row joins
        /// the person and plate links, so a firearm with neither link reads "No person / No plate"
        /// when the fallbacks apply.
        /// </summary>
        private void AddFirearmDetailItems(UIMenu menu, Providers.Records.CompuProFirearmRecord firearm)
        {
            if (firearm == null)
            {
                AddPauseInfo(menu, "Firearm", "No firearm record selected", "Use Search Serial to load a firearm record.");
                return;
            }

            AddPauseInfo(menu, "Serial", SafePauseValue(firearm.SerialNumber, "Unknown"), "Provider: " + SafePauseValue(firearm.ProviderName, "Unknown"));
            AddPauseInfo(menu, "Type / Model", SafePauseValue(firearm.WeaponType, "Unknown") + " / " + SafePauseValue(firearm.ModelName, "Unknown"), "Weapon type and model name.");
            AddPauseInfo(menu, "Registered Owner", SafePauseValue(firearm.RegisteredOwner, "Unknown"), "DOB: " + SafePauseValue(firearm.OwnerDob, "Unknown"));
            AddPauseInfo(menu, "Status / Permit", SafePauseValue(firearm.Status, "Unknown") + " / " + SafePauseValue(firearm.PermitStatus, "Unknown"), "Firearm status and permit status.");
            AddPauseInfo(menu, "Found Context", SafePauseValue(firearm.FoundOnPerson, "No person") + " / " + SafePauseValue(firearm.FoundInVehiclePlate, "No plate"), "Where this firearm was linked.");
            AddPauseInfo(menu, "Notes", SafePauseValue(firearm.Notes, "None"), "Provider/local firearm notes.");
        }

        /// <summary>
        /// One-line firearm summary with four fields separated by " | ". A null record returns a
        /// fixed sentence.
        /// </summary>
        private string BuildFirearmPauseSummary(Providers.Records.CompuProFirearmRecord firearm)
        {
            if (firearm == null)
            {
                return "No firearm record selected.";
            }

            return
                "Type: " + SafePauseValue(firearm.WeaponType, "Unknown") +
                " | Owner: " + SafePauseValue(firearm.RegisteredOwner, "Unknown") +
                " | Status: " + SafePauseValue(firearm.Status, "Unknown") +
                " | Permit: " + SafePauseValue(firearm.PermitStatus, "Unknown");
        }

        /// <summary>
        /// Rebuilds the traffic stop page from the session fields.
        /// </summary>
        private void RefreshPauseTrafficStopMenu()
        {
            if (_pauseTrafficStopMenu == null)
            {
                return;
            }

            // Refreshes the session context before the menu is cleared and rebuilt. This way
            // _trafficStopSessionActive, the plate and the vehicle name read below reflect the
            // current stop rather than the values from the last refresh.
            RefreshTrafficStopSessionContext();
            _pauseTrafficStopMenu.Clear();

            AddPauseHeader(_pauseTrafficStopMenu, "ACTIVE TRAFFIC STOP");
            // The value shows only Active or Inactive. The longer session summary goes in the
            // description.
            AddPauseInfo(_pauseTrafficStopMenu, "Session", _trafficStopSessionActive ? "Active" : "Inactive", GetTrafficStopPauseSummary());
            AddPauseInfo(_pauseTrafficStopMenu, "Plate", SafePauseValue(_trafficStopSessionPlate, "Pending"), "Current stop vehicle plate context.");
            AddPauseInfo(_pauseTrafficStopMenu, "Vehicle", SafePauseValue(_trafficStopSessionVehicleName, "Pending"), "Current stop vehicle model/context.");
            // The same helper supplies the subject name that AddTrafficStopEvidenceItems uses to
            // query evidence.
            AddPauseInfo(_pauseTrafficStopMenu, "Subject", GetTrafficStopSubjectNameForPause(), "Will stay ID pending until provider/person ID data is available.");

            AddPauseHeader(_pauseTrafficStopMenu, "SESSION ACTIONS");
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Open Stop Vehicle Record", "Open the traffic stop plate in Vehicle Records."));
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Open Stop Subject Record", "Open the identified stop subject if one is known."));
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Add Narcotics Evidence", "Attach a seized narcotics item to this traffic stop."));
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Add Weapon Evidence", "Attach a seized weapon item to this traffic stop."));
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Add Other Evidence", "Attach another seized item to this traffic stop."));
            _pauseTrafficStopMenu.AddItem(new UIMenuItem("Attach Stop To Case File", "Add the active traffic stop context to a local case file."));

            AddPauseHeader(_pauseTrafficStopMenu, "LINKED EVIDENCE");
            AddTrafficStopEvidenceItems(_pauseTrafficStopMenu);

            AddPauseBack(_pauseTrafficStopMenu);
        }

        /// <summary>
        /// Lists up to 8 seized evidence records linked to the current stop's subject and plate.
        /// Any exception while reading or formatting is caught, and an "Unavailable" row is added,
        /// so building the page never fails. Rows added before the exception stay in the menu.
        /// </summary>
        private void AddTrafficStopEvidenceItems(UIMenu menu)
        {
            try
            {
                string personName = GetTrafficStopSubjectNameForPause();
                // The subject helper can return the placeholder "ID pending", matched here without
                // regard to case. It is replaced with an empty name so the store is not asked for
                // evidence belonging to a person literally called "ID pending". The plate alone
                // then drives the lookup.
                if (string.Equals(personName, "ID pending", StringComparison.OrdinalIgnoreCase))
                {
                    personName = string.Empty;
                }

                List<Data.SeizedEvidenceRecord> evidence = _context.DataStore.GetSeizedEvidenceForContext(personName, _trafficStopSessionPlate, 8);
                // An empty result shows one "None" row instead of an empty section under the
                // LINKED EVIDENCE header.
                if (evidence.Count == 0)
                {
                    AddPauseInfo(menu, "Evidence", "None", "No seized evidence linked to the current stop yet.");
                    return;
                }

                for (int i = 0; i < evidence.Count; i++)
                {
                    Data.SeizedEvidenceRecord item = evidence[i];
                    // Each row shows the shortened item name with the category as its value. The
                    // description lists plate first, then person.
                    AddPauseInfo(
                        menu,
                        "Evidence: " + Shorten(item.ItemName, 30),
                        SafePauseValue(item.Category, "Evidence"),
                        SafePauseValue(item.Plate, "No plate") + " | " + SafePauseValue(item.PersonName, "No person"));
                }
            }
            catch
            {
                AddPauseInfo(menu, "Evidence", "Unavailable", "Evidence list could not be read.");
            }
        }

        /// <summary>
        /// Rebuilds the evidence page: intake actions, the current person and vehicle context
        /// lines, then recent evidence. The context rows show which person and plate new evidence
        /// will be linked to.
        /// </summary>
        private void RefreshPauseEvidenceMenu()
        {
            if (_pauseEvidenceMenu == null)
            {
                return;
            }

            _pauseEvidenceMenu.Clear();

            AddPauseHeader(_pauseEvidenceMenu, "EVIDENCE INTAKE");
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Narcotics", "Attach a narcotics item to the current person/plate context."));
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Weapon", "Attach a weapon item to the current person/plate context."));
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Stolen Property", "Attach stolen property to the current person/plate context."));
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Paraphernalia", "Attach drug paraphernalia to the current person/plate context."));
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Open Container", "Attach alcohol/open-container evidence to the current person/plate context."));
            _pauseEvidenceMenu.AddItem(new UIMenuItem("Add Other", "Attach any other seized item to the current person/plate context."));

            AddPauseHeader(_pauseEvidenceMenu, "CURRENT CONTEXT");
            AddPauseInfo(_pauseEvidenceMenu, "Person", GetPausePersonSummaryLine(), "Evidence links to this person when available.");
            AddPauseInfo(_pauseEvidenceMenu, "Vehicle", GetPauseVehicleSummaryLine(), "Evidence links to this plate when available.");

            AddPauseHeader(_pauseEvidenceMenu, "RECENT EVIDENCE");
            AddRecentEvidenceMenuItems(_pauseEvidenceMenu);

            AddPauseBack(_pauseEvidenceMenu);
        }

        /// <summary>
        /// Lists up to 10 recent evidence records regardless of context. Unlike the traffic stop
        /// list, the description puts the person before the plate. Read failures are caught and
        /// shown as a single "Unavailable" row.
        /// </summary>
        private void AddRecentEvidenceMenuItems(UIMenu menu)
        {
            try
            {
                List<Data.SeizedEvidenceRecord> evidence = _context.DataStore.GetRecentSeizedEvidence(10);
                // When the store returns no records, a single "None" row stands in for the list.
                if (evidence.Count == 0)
                {
                    AddPauseInfo(menu, "Recent Evidence", "None", "No seized evidence has been entered this shift.");
                    return;
                }

                for (int i = 0; i < evidence.Count; i++)
                {
                    Data.SeizedEvidenceRecord item = evidence[i];
                    AddPauseInfo(menu, "Recent: " + Shorten(item.ItemName, 30), SafePauseValue(item.Category, "Evidence"), SafePauseValue(item.PersonName, "No person") + " | " + SafePauseValue(item.Plate, "No plate"));
                }
            }
            catch
            {
                AddPauseInfo(menu, "Recent Evidence", "Unavailable", "Evidence list could not be read.");
            }
        }

        /// <summary>
        /// Rebuilds the reports hub: five module entries followed by the quick status rows from
        /// AddRecentReportSummaryItems. This method does not set _activePage.
        /// </summary>
        private void RefreshPauseReportsMenu()
        {
            if (_pauseReportsMenu == null)
            {
                return;
            }

            _pauseReportsMenu.Clear();

            AddPauseHeader(_pauseReportsMenu, "REPORT MODULES");
            _pauseReportsMenu.AddItem(new UIMenuItem("Citation Writer", "Create citations using the active person/vehicle context and linked seized evidence."));
            _pauseReportsMenu.AddItem(new UIMenuItem("Arrest Report", "Create arrest reports using selected charges and linked seized evidence."));
            _pauseReportsMenu.AddItem(new UIMenuItem("Court System", "Review pending/resolved court cases created by citations and arrests."));
            _pauseReportsMenu.AddItem(new UIMenuItem("Case Files", "Review and attach local case files to the active context."));
            _pauseReportsMenu.AddItem(new UIMenuItem("Shift History", "Review recent CompuPro actions from this shift."));

            AddPauseHeader(_pauseReportsMenu, "QUICK STATUS");
            AddRecentReportSummaryItems(_pauseReportsMenu);

            AddPauseBack(_pauseReportsMenu);
        }


        /// <summary>
        /// Rebuilds the citation writer page and sets _activePage to "Citation Writer" on every
        /// refresh, not only when the page is first opened.
        /// </summary>
        private void RefreshPauseCitationMenu()
        {
            if (_pauseCitationMenu == null) return;
            _pauseCitationMenu.Clear();
            _activePage = "Citation Writer";

            AddPauseHeader(_pauseCitationMenu, "CITATION CONTEXT");
            AddPauseInfo(_pauseCitationMenu, "Person", GetPausePersonSummaryLine(), "Selected driver/subject for this citation.");
            AddPauseInfo(_pauseCitationMenu, "Vehicle", GetPauseVehicleSummaryLine(), "Selected vehicle/plate for this citation.");
            // Notes that are blank or whitespace-only show as "None". Otherwise the notes are cut
            // to 80 characters so the row stays readable.
            AddPauseInfo(_pauseCitationMenu, "Notes", string.IsNullOrWhiteSpace(_citationNotes) ? "None" : Shorten(_citationNotes, 80), "Citation notes are also enriched with linked evidence.");

            AddPauseHeader(_pauseCitationMenu, "SELECTED OFFENSES");
            // The offenses currently selected for the citation are listed here by
            // AddSelectedCitationItems, between the context rows and the actions.
            AddSelectedCitationItems(_pauseCitationMenu);

            AddPauseHeader(_pauseCitationMenu, "ACTIONS");
            _pauseCitationMenu.AddItem(new UIMenuItem("Add Offense By Search", "Search the offense catalog and add the first matching offense."));
            _pauseCitationMenu.AddItem(new UIMenuItem("Edit Citation Notes", "Type citation notes/narrative."));
            _pauseCitationMenu.AddItem(new UIMenuItem("Attach Latest RoadWatch Evidence", "Attach the best matching RoadWatch/radar evidence to the current citation."));
            _pauseCitationMenu.AddItem(new UIMenuItem("Clear Selected Offenses", "Remove all currently selected citation offenses."));
            _pauseCitationMenu.AddItem(new UIMenuItem("Submit Citation", "Submit this citation, create court/case data, and add shift history."));

            AddPauseHeader(_pauseCitationMenu, "RECENT CITATIONS");
            // At most 6 recent citations are requested.
            AddRecentCitationItems(_pauseCitationMenu, 6);
            AddPauseBack(_pauseCitationMenu);
        }

        /// <summary>
        /// Same layout as the citation page, with charges in place of offenses and a narrative in
        /// place of notes. It sets _activePage to "Arrest Report" on every refresh.
        /// </summary>
        private void RefreshPauseArrestMenu()
        {
            if (_pauseArrestMenu == null) return;
            _pauseArrestMenu.Clear();
            _activePage = "Arrest Report";

            AddPauseHeader(_pauseArrestMenu, "ARREST CONTEXT");
            AddPauseInfo(_pauseArrestMenu, "Person", GetPausePersonSummaryLine(), "Selected suspect/arrestee for this report.");
            AddPauseInfo(_pauseArrestMenu, "Vehicle", GetPauseVehicleSummaryLine(), "Vehicle/plate context when applicable.");
            // A blank narrative shows "None". Otherwise the narrative is cut to 80 characters.
            AddPauseInfo(_pauseArrestMenu, "Narrative", string.IsNullOrWhiteSpace(_arrestNotes) ? "None" : Shorten(_arrestNotes, 80), "Arrest narrative is also enriched with linked evidence.");

            AddPauseHeader(_pauseArrestMenu, "SELECTED CHARGES");
            AddSelectedArrestItems(_pauseArrestMenu);

            AddPauseHeader(_pauseArrestMenu, "ACTIONS");
            _pauseArrestMenu.AddItem(new UIMenuItem("Add Charge By Search", "Search the charge catalog and add the first matching charge."));
            _pauseArrestMenu.AddItem(new UIMenuItem("Edit Arrest Narrative", "Type arrest report narrative."));
            _pauseArrestMenu.AddItem(new UIMenuItem("Clear Selected Charges", "Remove all currently selected arrest charges."));
            _pauseArrestMenu.AddItem(new UIMenuItem("Submit Arrest Report", "Submit this arrest report, create court/case data, and add shift history."));

            AddPauseHeader(_pauseArrestMenu, "RECENT ARREST REPORTS");
            AddRecentArrestItems(_pauseArrestMenu, 6);
            AddPauseBack(_pauseArrestMenu);
        }

        /// <summary>
        /// Rebuilds the court page and sets _activePage to "Court System". It shows the current tab
        /// and up to 10 court cases.
        /// </summary>
        private void RefreshPauseCourtMenu()
        {
            if (_pauseCourtMenu == null) return;
            _pauseCourtMenu.Clear();
            _activePage = "Court System";

            AddPauseHeader(_pauseCourtMenu, "COURT CASES");
            _pauseCourtMenu.AddItem(new UIMenuItem("Toggle Pending / Resolved", "Switch between pending and resolved court case views."));
            // _activeCourtTab is listed first and "Pending" second, so the view label reads
            // "Pending" when no tab has been chosen.
            AddPauseInfo(_pauseCourtMenu, "View", FirstNonEmpty(new string[]{_activeCourtTab, "Pending"}), "Current court list filter.");
            AddCourtCaseItems(_pauseCourtMenu, 10);
            AddPauseBack(_pauseCourtMenu);
        }

        /// <summary>
        /// Rebuilds the case file page: one attach action, up to 6 case files tied to the current
        /// context, then up to 8 recent case files. It sets _activePage to "Case Files".
        /// </summary>
        private void RefreshPauseCaseFilesMenu()
        {
            if (_pauseCaseFilesMenu == null) return;
            _pauseCaseFilesMenu.Clear();
            _activePage = "Case Files";

            AddPauseHeader(_pauseCaseFilesMenu, "CASE FILE ACTIONS");
            _pauseCaseFilesMenu.AddItem(new UIMenuItem("Attach Current Context To Case", "Add the current person/vehicle/firearm context to a local case file."));

            AddPauseHeader(_pauseCaseFilesMenu, "CURRENT CONTEXT CASE FILES");
            AddContextCaseFileItems(_pauseCaseFilesMenu, 6);

            AddPauseHeader(_pauseCaseFilesMenu, "RECENT CASE FILES");
            AddRecentCaseFileItems(_pauseCaseFilesMenu, 8);
            AddPauseBack(_pauseCaseFilesMenu);
        }

        /// <summary>
        /// Rebuilds the shift history page with its filter row and up to 12 history entries. It
        /// sets _activePage to "Shift History".
        /// </summary>
        private void RefreshPauseShiftHistoryMenu()
        {
            if (_pauseShiftHistoryMenu == null) return;
            _pauseShiftHistoryMenu.Clear();
            _activePage = "Shift History";

            AddPauseHeader(_pauseShiftHistoryMenu, "SHIFT HISTORY");
            _pauseShiftHistoryMenu.AddItem(new UIMenuItem("Cycle History Filter", "Cycle All / Searches / Reports / Court."));
            // The filter falls back to "All" in the same way the court view falls back to
            // "Pending".
            AddPauseInfo(_pauseShiftHistoryMenu, "Filter", FirstNonEmpty(new string[]{_activeShiftHistoryTab, "All"}), "Current shift history filter.");
            AddShiftHistoryItems(_pauseShiftHistoryMenu, 12);
            AddPauseBack(_pauseShiftHistoryMenu);
        }

        /// <summary>
        /// Rebuilds the system page. Most rows are fixed text, and only the provider row comes from
        /// runtime values: the active records provider name and its status description.
        /// </summary>
        private void RefreshPauseSystemMenu()
        {
            if (_pauseSystemMenu == null) return;
            _pauseSystemMenu.Clear();

            AddPauseHeader(_pauseSystemMenu, "SYSTEM STATUS");
            AddPauseInfo(_pauseSystemMenu, "Display Mode", "Pause", "DisplayMode=Pause is controlled only by settings.ini.");
            AddPauseInfo(_pauseSystemMenu, "Provider", GetActiveRecordsName(), GetPauseStatusDescription());
            AddPauseInfo(_pauseSystemMenu, "RawCanvasUI", "Disabled in Pause mode", "Pause mode uses the RAGENativeUI computer shell so it can work while gameplay is paused.");
            AddPauseInfo(_pauseSystemMenu, "Close Key", "Delete / Back from dashboard", "Close CompuPro and return to patrol.");

            AddPauseHeader(_pauseSystemMenu, "ACTIONS");
            _pauseSystemMenu.AddItem(new UIMenuItem("Refresh Dashboard", "Refresh runtime status and return to the dashboard."));
            _pauseSystemMenu.AddItem(new UIMenuItem("Close CompuPro", "Close the paused computer and return to patrol."));

            AddPauseBack(_pauseSystemMenu);
        }


        /// <summary>
        /// Rebuilds the alerts page with up to 12 alert entries under a single header. Like the
        /// reports, evidence and system pages, it leaves _activePage unchanged.
        /// </summary>
        private void RefreshPauseAlertsMenu()
        {
            if (_pauseAlertsMenu == null)
            {
                return;
            }

            _pauseAlertsMenu.Clear();
            AddPauseHeader(_pauseAlertsMenu, "ACTIVE ALERT CARDS");
            AddPauseAlertItems(_pauseAlertsMenu, 12);
            AddPauseBack(_pauseAlertsMenu);
        }

        /// <summary>
        /// Routes main menu selections by exact item text. A null item becomes empty text, which
        /// matches nothing, so the call does nothing. For the vehicle, person, firearm and traffic
        /// stop pages, _activePage is set before the target menu is refreshed and shown.
        /// </summary>
        private void OnPauseMainMenuItemSelect(UIMenu sender, UIMenuItem item, int index)
        {
            string text = item == null ? string.Empty : item.Text;

            // Rebuilds the dashboard in place without opening another menu.
            if (text == "Dashboard Refresh")
            {
                RefreshPauseMainMenu();
                return;
            }

            if (text == "Vehicle Records")
            {
                _activePage = "Vehicle Lookup";
                RefreshPauseVehicleMenu();
                ShowPauseMenu(_pauseVehicleMenu);
                return;
            }

            if (text == "Person Records")
            {
                _activePage = "Ped Lookup";
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Firearm Records")
            {
                _activePage = "Firearm Search";
                RefreshPauseFirearmMenu();
                ShowPauseMenu(_pauseFirearmMenu);
                return;
            }

            if (text == "Traffic Stop Session")
            {
                _activePage = "Traffic Stop Session";
                RefreshPauseTrafficStopMenu();
                ShowPauseMenu(_pauseTrafficStopMenu);
                return;
            }

            if (text == "ALPR / RoadWatch Alerts")
            {
                // The alerts, reports, evidence and system branches only refresh and show their
                // page. They leave _activePage as it was.
                RefreshPauseAlertsMenu();
                ShowPauseMenu(_pauseAlertsMenu);
                return;
            }

            if (text == "Reports Center")
            {
                RefreshPauseReportsMenu();
                ShowPauseMenu(_pauseReportsMenu);
                return;
            }

            if (text == "Seized Evidence")
            {
                RefreshPauseEvidenceMenu();
                ShowPauseMenu(_pauseEvidenceMenu);
                return;
            }

            if (text == "System")
            {
                RefreshPauseSystemMenu();
                ShowPauseMenu(_pauseSystemMenu);
                return;
            }

            // Closes the computer directly with no refresh, since nothing will be displayed
            // afterwards.
            if (text == "Close CompuPro")
            {
                Close();
                return;
            }
        }

        /// <summary>
        /// Routes vehicle page selections. Actions that run a lookup re-show the vehicle menu after
        /// rebuilding it. Clear and recent-row actions only rebuild the menu that is already on
        /// screen.
        /// </summary>
        private void OnPauseVehicleMenuItemSelect(UIMenu sender, UIMenuItem item, int index)
        {
            string text = item == null ? string.Empty : item.Text;

            if (text == "Search Plate")
            {
                PauseSearchPlate();
                RefreshPauseVehicleMenu();
                ShowPauseMenu(_pauseVehicleMenu);
                return;
            }

            if (text == "Open Traffic Stop Vehicle")
            {
                PauseOpenTrafficStopPlate();
                RefreshPauseVehicleMenu();
                ShowPauseMenu(_pauseVehicleMenu);
                return;
            }

            // Opening the owner switches to the person page, because PauseOpenVehicleOwner fills
            // the person context. The prefix match means the owner name shown in the label does
            // not matter.
            if (text.StartsWith("Open Owner:", StringComparison.OrdinalIgnoreCase))
            {
                PauseOpenVehicleOwner();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Clear Vehicle Context")
            {
                // After clearing, the page is rebuilt without ShowPauseMenu, so the same menu
                // stays visible with the vehicle rows reset.
                ClearVehicleLookup();
                RefreshPauseVehicleMenu();
                return;
            }

            if (text.StartsWith("Recent Plate:", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Cached Plate:", StringComparison.OrdinalIgnoreCase))
            {
                // The whole label is passed to PauseOpenRecentPlate, so the plate is taken from
                // the row text rather than from the selected index.
                PauseOpenRecentPlate(text);
                RefreshPauseVehicleMenu();
                return;
            }

            if (text.StartsWith("Alert:", StringComparison.OrdinalIgnoreCase))
            {
                // Alert rows are also handed over as full text. They load the alert's plate into
                // the vehicle page.
                PauseOpenAlertPlate(text);
                RefreshPauseVehicleMenu();
                return;
            }

            if (text == "Back")
            {
                // The dashboard is rebuilt before it is shown, so it reflects any lookup made on
                // this page.
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
                return;
            }
        }

        /// <summary>
        /// Routes person page selections. Each action is followed by a rebuild of the person page,
        /// so the detail rows show the context the action changed.
        /// </summary>
        private void OnPausePersonMenuItemSelect(UIMenu sender, UIMenuItem item, int index)
        {
            string text = item == null ? string.Empty : item.Text;

            if (text == "Search Name")
            {
                PauseSearchPerson();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Open Traffic Stop Subject")
            {
                PauseOpenTrafficStopSubject();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }


            // The literal passed to PauseAddEvidence selects the evidence kind. The three
            // person-page evidence items pass "Narcotics", "Weapon" and "Other Evidence".
            if (text == "Add Narcotics Evidence")
            {
                PauseAddEvidence("Narcotics");
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Add Weapon Evidence")
            {
                PauseAddEvidence("Weapon");
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Add Other Evidence")
            {
                PauseAddEvidence("Other Evidence");
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Add Officer Note")
            {
                PauseAddOfficerNote();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Attach To Case File")
            {
                // The "Person" argument marks this attachment as coming from the person page.
                PauseAddCaseAttachment("Person");
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Clear Person Context")
            {
                // Clearing rebuilds the page in place without re-showing it, so the current person
                // rows fall back to the "No person record selected" placeholder.
                ClearPersonLookup();
                RefreshPausePersonMenu();
                return;
            }

            // All three recent-row prefixes go to the same opener, which receives the full label
            // text.
            if (text.StartsWith("Recent Person:", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Identified Person:", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Cached Person:", StringComparison.OrdinalIgnoreCase))
            {
                PauseOpenRecentPerson(text);
                RefreshPausePersonMenu();
                return;
            }

            if (text == "Back")
            {
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
                return;
            }
        }

        /// <summary>
        /// Routes firearm page selections, following the same refresh-and-show pattern as the
        /// person handler.
        /// </summary>
        private void OnPauseFirearmMenuItemSelect(UIMenu sender, UIMenuItem item, int index)
        {
            string text = item == null ? string.Empty : item.Text;

            if (text == "Search Serial")
            {
                PauseSearchFirearm();
                RefreshPauseFirearmMenu();
                ShowPauseMenu(_pauseFirearmMenu);
                return;
            }

            // The owner row leads to the person page, because PauseOpenFirearmOwner loads a person
            // record.
            if (text.StartsWith("Open Registered Owner:", StringComparison.OrdinalIgnoreCase))
            {
                PauseOpenFirearmOwner();
                RefreshPausePersonMenu();
                ShowPauseMenu(_pausePersonMenu);
                return;
            }

            if (text == "Clear Firearm Context")
            {
                // Both the manual lookup value and its stored record are reset here. The page is
                // then rebuilt in place without re-showing it.
                _manualFirearmLookup = null;
                _manualFirearmLookupRecord = null;
                RefreshPauseFirearmMenu();
                return;
            }

            if (text.StartsWith("Cached Serial:", StringComparison.OrdinalIgnoreCase))
            {
                // Cached serial rows are opened from their full label text, and then the firearm
                // page is rebuilt.
                PauseOpenRecentFirearm(text);
                RefreshPauseFirearmMenu();
                return;
            }

            if (text == "Back")
            {
                // Back returns to a freshly rebuilt dashboard.
                RefreshPauseMainMenu();
                ShowPauseMenu(_pauseMainMenu);
                return;
            }
        }

    }
}
